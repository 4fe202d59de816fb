namespace IxteLor
{
    /// <summary>
    /// Functional representation (SYMBI) of a simple linear conversion from ADC codes to real values
    /// </summary>
    public sealed class LinearConversion
    {
        /// <summary>
        /// Multiplicative term (m, a) in equation for converting from code to value
        /// </summary>
        public double M { get; set; }

        /// <summary>
        /// Additive term (m, a) in equation for converting from code to value
        /// </summary>
        public double B { get; set; }

        /// <summary>
        /// Converts an ADC code to a real value using M and B coefs
        /// </summary>
        /// <param name="code">An ADC code</param>
        /// <returns>ADC code converted to a real value</returns>
        public double Convert(int code)
        {
            // Example with M = 0.5 and B = -1: code 10 gives 10 * 0.5 - 1 = 4.
            return code * M + B;
        }

        /// <summary>
        /// Converts a real-valued ADC code to a real value using M and B coefs
        /// </summary>
        /// <param name="value">A real-valued ADC code</param>
        /// <returns>The code converted to a real value</returns>
        public double Convert(double value)
        {
            return value * M + B;
        }

        /// <summary>
        /// Undoes ADC code conversion
        /// </summary>
        /// <param name="value">Real value</param>
        /// <returns>Converted ADC code</returns>
        public int ConvertBack(double value)
        {
            // The cast truncates toward zero, so 4.9 becomes 4 and -4.9 becomes -4. A zero M gives
            // an infinite or NaN quotient before the cast.
            return (int)((value - B) / M);
        }

        /// <summary>
        /// Undoes ADC code conversion
        /// </summary>
        /// <param name="value">Real value</param>
        /// <returns>Converted ADC code, without the remainder</returns>
        public double ConvertBackDouble(double value)
        {
            // With M = 0.5 and B = -1, the value 4 gives (4 + 1) / 0.5 = 10. The fractional part
            // is kept here, unlike in ConvertBack.
            return (value - B) / M;
        }

        /// <summary>
        /// Conversion constructor. For details, see <see cref="LinearConversion"/>.
        /// </summary>
        /// <param name="m">M param</param>
        /// <param name="b">B param</param>
        public LinearConversion(double m, double b)
        {
            M = m; B = b;
        }

        /// <summary>
        /// Returns reversed conversion.
        /// </summary>
        /// <returns>Reversed conversion.</returns>
        public LinearConversion Reverse()
        {
            // The inverse of y = x*M + B is x = y/M - B/M. For example, (0.5, -1) reverses to (2,
            // 2).
            return new LinearConversion(1/M, -B/M);
        }

        /// <summary>
        /// Identity conversion
        /// </summary>
        public static readonly LinearConversion Identity = new LinearConversion(1, 0);
    }
}
