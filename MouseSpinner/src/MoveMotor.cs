using System;

namespace MouseSpinner
{
    /// <summary>
    /// This object acts as the API to direct a motor movement on the MVI-2.
    /// 
    /// Commands include absolute and relative step and angle motion commands.
    /// </summary>
    internal class MoveMotor : FirmwareOperation
    {
        /// <summary>
        /// Possible motion types
        /// </summary>
        internal enum MotionType
        {
            Stop,
            AbsoluteStep,
            CwRelativeStep,
            CcwRelativeStep,
            AbsoluteAngle
        }

        private readonly MotionType _motion;
        private readonly uint _value;
        internal MoveMotor(MotionType motion,uint value)
        {
            switch (motion)
            {
                case MotionType.AbsoluteAngle:
                    // Angles wrap, e.g. 370 becomes 10; Hal's read-back then sees 10.
                    if (value >= 360)
                        value = value % 360;
                    break;
                case MotionType.AbsoluteStep:
                case MotionType.CwRelativeStep:
                case MotionType.CcwRelativeStep:
                    // Step moves above 99999 throw before being sent.
                    if (value > 99999)
                        throw new ArgumentOutOfRangeException(nameof(value), value, "MVI-2 motion cannot exceed 99999 steps in a single move.");
                    break;
                default:
                    break;
            }
            _value = value;
            _motion = motion;
        }
        
        /// <summary>
        /// Create the command format to send over the serial port
        /// </summary>
        protected override string CmdFormat => string.Format("mm{{0}},{0},{1}\r", (int)_motion,_value);

        /// <summary>
        /// Determine the completion response from the MVI-2
        /// </summary>
        protected override string ExpectedCompletion => string.Format("mm{0},0", CommandId);

        /// <summary>
        /// Determine the time out response from the MVI-2
        /// </summary>
        protected override string TimeoutCondition => string.Format("mm{0},4", CommandId);
    }
}
