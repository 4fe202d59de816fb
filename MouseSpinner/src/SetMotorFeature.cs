using System;
namespace MouseSpinner
{
    /// <summary>
    /// Set a motor feature related to motion on the MVI-2
    /// </summary>
    internal class SetMotorFeature : FirmwareOperation
    {
        /// <summary>
        /// Table of motor features.
        /// </summary>
        internal enum Feature
        {
            HomingAcceleration,
            HomingVelocity,
            Acceleration,
            Velocity,
            HoldingCurrent,
            RunningCurrent
        };
        
        private readonly Feature _feature;
        private readonly uint _value;

        /// <summary>
        /// This limit is applied to every feature, not just the currents.
        /// </summary>
        private const uint MaxMotorCurrent = 50000;

        /// <summary>
        /// Create a SetMotorFeature FirmwareOperation object that can be sent to the MVI-2
        /// to command it to set one of it's motor motion related features.
        /// 
        /// The set of available features is listed in the above enum called Feature
        /// </summary>
        /// <param name="feature">One of the motor features to set</param>
        /// <param name="value">Value to set it to.</param>
        internal SetMotorFeature(Feature feature,uint value)
        {
            // Values above 50000 throw before anything is sent.
            if (value > MaxMotorCurrent)
                throw new ArgumentOutOfRangeException(nameof(value), value, $"The MVI-2 motor current cannot be greater than {MaxMotorCurrent}.");
            _feature = feature;
            _value = value;
        }

        /// <summary>
        /// Based on the feature selected for the command build a command
        /// string that can be sent to the MVI-2
        /// </summary>
        protected override string CmdFormat
        {
            get
            {
                switch (_feature)
                {
                    case Feature.HomingAcceleration:
                        return "ha{0}," + _value + "\r";
                    case Feature.HomingVelocity:
                        return "hv{0}," + _value + "\r";
                    case Feature.Acceleration:
                        return "ma{0}," + _value.ToString() + "\r";
                    case Feature.Velocity:
                        return "mv{0}," + _value.ToString() + "\r";
                    case Feature.HoldingCurrent:
                        // Holding and running current share "mc"; the second field selects which,
                        // 0 or 1.
                        return "mc{0},0," + _value.ToString() + "\r";
                    case Feature.RunningCurrent:
                        return "mc{0},1," + _value.ToString() + "\r";
                    // Unreachable for defined features; an empty command would still be sent.
                    default:
                        return "";
                }
            }
        }
        /// <summary>
        /// Based in the feature selected determine the response string that will be 
        /// returned to indicate the operation is complete
        /// </summary>
        protected override string ExpectedCompletion
        {
            get
            {
                switch (_feature)
                {
                    case Feature.HomingAcceleration:
                        return $"ha{CommandId},0";
                    case Feature.HomingVelocity:
                        return $"hv{CommandId},0";
                    case Feature.Acceleration:
                        return $"ma{CommandId},0";
                    case Feature.Velocity:
                        return $"mv{CommandId},0";
                    case Feature.HoldingCurrent:
                    case Feature.RunningCurrent:
                        // Both current settings complete on the same "mc" response.
                        return $"mc{CommandId},0";
                    default:
                        return "";
                }
            }
        }
        /// <summary>
        /// Return the time out condition string for a given operation
        /// </summary>
        protected override string TimeoutCondition
        {
            get
            {
                switch (_feature)
                {
                    case Feature.HomingAcceleration:
                        return string.Format("ha{0},4", CommandId);
                    case Feature.HomingVelocity:
                        return string.Format("hv{0},4", CommandId);
                    case Feature.Acceleration:
                        return string.Format("ma{0},4", CommandId);
                    case Feature.Velocity:
                        return string.Format("mv{0},4", CommandId);
                    case Feature.HoldingCurrent:
                    case Feature.RunningCurrent:
                        return string.Format("mc{0},4", CommandId);
                    default:
                        return "";
                }
            }
        }
    }
}
