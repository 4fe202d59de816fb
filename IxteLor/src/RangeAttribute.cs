using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;

namespace IxteLor
{
    /// <summary>
    /// Specifies minimum and maximum constraints on the value of an argument.
    /// Based on System.ComponentModel.DataAnnotations.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    [MulticastAttributeUsage(MulticastTargets.Method, PersistMetaData = true)]
    [ProvideAspectRole("Validation" /* user-level validation: business logic */)]
    public class RangeAttribute : OnPropertyBoundaryAspect
    {
        private readonly double minValue;
        private readonly double maxValue;
        /// <summary>
        /// {0} and {1} are filled with min and max, so a custom message may use these placeholders.
        /// </summary>
        private string errorMessage = "Value must be between {0} and {1}.";

        /// <summary>
        /// Initializes a new instance of the RangeAttribute class.
        /// Uses Double internally for the ranges
        /// </summary>
        /// <param name="minValue">minimum value</param>
        /// <param name="maxValue">maximum value</param>
        public RangeAttribute(double minValue, double maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        /// <summary>
        /// Gets or sets the error message to be associated with this exception.
        /// </summary>
        public string ErrorMessage
        {
            get 
            { 
                return errorMessage; 
            }
            
            set 
            { 
                errorMessage = value; 
            }
        }

        /// <summary>
        /// Checks value being assigned into property for being in range
        /// </summary>
        /// <param name="args">The method execution args, with only one argument for a property setter</param>
        public override void OnEntry(MethodExecutionArgs args)
        {
            if(!isSetter)
                return;
            Arguments arguments = args.Arguments;
            // With no argument present, validation is skipped rather than failing.
            if(arguments.Count < 1)
                return;
            object value = arguments[0];
            double dval = Convert.ToDouble(value);
            // Both bounds are inclusive; for example, with a range of 0 to 10, the values 0 and 10
            // pass. NaN passes because both comparisons are false.
            if(dval < minValue || dval > maxValue) {
                throw new RangeValidationException(string.Format(this.ErrorMessage, this.minValue, this.maxValue));
            }
        }
    }
    
    /// <summary>
    /// Class of exceptions thrown when the <see cref="RangeAttribute"/> detects an out of bounds value.
    /// </summary>
    public class RangeValidationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the RangeValidationException class.
        /// </summary>
        /// <param name="message">The exception message</param>
        public RangeValidationException(string message) : base(message) { }
    }
}
