/*
 * Builds the text commands sent to the motor controller and reads numbers back out of its replies.
 * MotorCommandConstants holds the format templates and the reply keywords. Each command class
 * fills one template with String.Format, turns the text into bytes with FromStringToByteArray and
 * adds them with Append. Every dedicated class passes true (synchronous) to the base, while
 * CMotorCommand takes the flag from its caller. The query classes override ParseReply: after the
 * base handling they split the reply on commas and spaces, require the expected keyword as the
 * third token, and parse one field into an int that their property returns.
 */
using System;
using System.Globalization;
using System.Text;
using MileVia;
using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;


namespace IVISDevices
{
    // Commands constants
    class MotorCommandConstants
    {
        /// <summary>
        /// Identity of the motor device is ID 100, and the three pipe names below are written out
        /// in full; SystemCommandConstants uses 99 and builds its pipe names by concatenation
        /// instead.
        /// </summary>
        internal const int DEVICE_ID = 100;
        internal const String DEVICE_NAME = "MotorDevice";
        internal const String NAMED_PIPE_IN_PORT = "MotorDevice_in_pipe";
        internal const String NAMED_PIPE_EV_PORT = "MotorDevice_ev_pipe";
        internal const String NAMED_PIPE_RD_PORT = "MotorDevice_rd_pipe";

        // SET_VELOCITY <motor_number>,<velocity_type>,<velocity>
        // GET_VELOCITY <motor_number>,<velocity_type>
        internal static String CMD_SET_MOTOR_SPEED = "SET_VELOCITY {0},{1},{2}\r";
        /// <summary>
        /// There is no trailing carriage return here, unlike the other commands; SubmitCommand
        /// appends it.
        /// </summary>
        internal static String CMD_GET_MOTOR_SPEED = "GET_VELOCITY {0},{1}";
        /// <summary>
        /// CGetMotorSpeed.ParseReply compares this keyword with the third token, so an accepted
        /// reply has the shape "HVMotor 0 GET_VELOCITY 1,1,150.000000".
        /// </summary>
        internal static String PARSE_GET_MOTOR_SPEED = "GET_VELOCITY"; //HVMotor GET_VELOCITY 1,1,150.000000,

        // SET_ACCELERATION <motor_number>,<acceleration_type>,<acceleration>
        // GET_ACCELERATION <motor_number>,<acceleration_type>
        internal static String CMD_SET_MOTOR_ACCEL = "SET_ACCELERATION {0},{1},{2}\r";
        internal static String CMD_GET_MOTOR_ACCEL = "GET_ACCELERATION {0},{1}\r";
        /// <summary>
        /// CGetAcceleration matches this against token 2 and then reads the acceleration from token
        /// 5.
        /// </summary>
        internal static String PARSE_GET_MOTOR_ACCEL = "GET_ACCELERATION"; //HVMotor GET_ACCELERATION 1,1,750.000000

        // SET_DECELERATION <motor_number>,<deceleration_type>,<deceleration>
        // GET_DECELERATION <motor_number>,<deceleration_type>
        internal static String CMD_SET_MOTOR_DECEL = "SET_DECELERATION {0},{1},{2}\r";
        internal static String CMD_GET_MOTOR_DECEL = "GET_DECELERATION {0},{1}\r";
        /// <summary>
        /// CGetDeceleration matches this against token 2, then reads the value from token 5 and
        /// rounds it.
        /// </summary>
        internal static String PARSE_GET_MOTOR_DECEL = "GET_DECELERATION"; //HVMotor GET_DECELERATION 1,1,750.000000,

        // SET_STEPS_PER_MM <motor_number>,<steps_per_MM>
        // GET_STEPS_PER_MM <motor_number>
        internal static String CMD_SET_STEPS_PER_MM = "SET_STEPS_PER_MM {0},{1}\r";
        internal static String CMD_GET_STEPS_PER_MM = "GET_STEPS_PER_MM {0}\r";
        internal static String PARSE_GET_STEPS_PER_MM = "GET_STEPS_PER_MM"; //HVMotor GET_STEPS_PER_MM 1,2500.000000,2500.000000

        // SET_STEPPING_MODE <motor_number>,<stepping_mode>
        // GET_STEPPING_MODE <motor_number>
        internal static String CMD_SET_STEPPING_MODE = "SET_STEPPING_MODE {0},{1}\r";
        internal static String CMD_GET_STEPPING_MODE = "GET_STEPPING_MODE {0}\r";
        /// <summary>
        /// CGetSteppingMode matches this against token 2 and reads the mode as a whole number from
        /// token 4, one position earlier than the velocity, acceleration and deceleration readers.
        /// </summary>
        internal static String PARSE_GET_STEPPING_MODE = "GET_STEPPING_MODE"; //HVMotor GET_STEPPING_MODE 0,1

        // SET_REL_POSITION <motor_number>,<target_position>
        internal static String CMD_SET_REL_POSITION = "SET_REL_POSITION {0},{1}\r";
        internal static String PARSE_SET_REL_POSITION = "SET_REL_POSITION"; //HVMotor SET_REL_POSITION 1,0.000000,-4360

        // SET_ABS_POSITION <motor_number>,<target_position>
        internal static String CMD_SET_ABS_POSITION = "SET_ABS_POSITION {0},{1}\r";
        internal static String PARSE_SET_ABS_POSITION = "SET_ABS_POSITION"; //HVMotor SET_ABS_POSITION 1,0.000000,0

        // GET_POSITION <motor_number>
        internal static String CMD_GET_POSITION = "GET_POSITION {0}\r";
        internal static String PARSE_GET_POSITION = "GET_POSITION"; //HVMotor GET_POSITION 1,-0.000000,-4360

        // HOME_MOTOR    <motor_mask>    homes highland motors starting from X to Z (in that order) following the given motor mask
        // Motor_mask = 0x01 for X axis motor
        // Motor_mask = 0x02 for Y axis motor
        // Motor_mask = 0x04 for Z axis motor
        // values can be combined to home multiple axes simultaneously.
        internal static String CMD_HOME_MOTOR = "HOME_MOTOR {0}\r";
        internal static String PARSE_HOME_MOTOR = "HOME_MOTOR";

        // GET_STATE <motor_number>
        internal static String CMD_GET_STATE = "GET_STATE {0}\r";
        internal static String PARSE_GET_STATE = "GET_STATE";

        // START_MOTOR <motor_number>
        internal static String CMD_START_MOTOR = "START_MOTOR {0}\r";
        internal static String PARSE_START_MOTOR = "START_MOTOR";

        // START_MOTORS <motor_mask> 
        // Where Motor_mask is defined to be 0x01 for X axis motor, 0x02 for Y axis motor, and 0x04 for Z axis motor. Using a combination, these values can be combined to move multiple axes simultaneously.
        internal static String CMD_START_MOTORS = "START_MOTORS {0}\r";
        internal static String PARSE_START_MOTORS = "START_MOTORS";

        // START_MOTOR_SCAN    <motor_number>,<steps>,<ms_delay>,<count>
        internal static String CMD_START_MOTOR_SCAN = "START_MOTOR_SCAN {0},{1},{2},{3}\r";
        internal static String PARSE_START_MOTOR_SCAN = "START_MOTOR_SCAN";

        // STOP_MOTOR <motor_number>
        internal static String CMD_STOP_MOTOR = "STOP_MOTOR {0}\r";
        internal static String PARSE_STOP_MOTOR = "STOP_MOTOR";

        // GET_HOME_SENSOR_VALUE
        internal static String CMD_GET_HOME_SENSOR_VALUE = "GET_HOME_SENSOR_VALUE";
        // Example response: "GET_HOME_SENSOR_VALUE 0,0,0". A value of zero (0) indicates that the sensor is not blocked. A value of 1 indicates that the sensor is blocked. 

        // CLEAR_ERRORS <motor_number>
        internal static String CMD_CLEAR_ERRORS = "CLEAR_ERRORS {0}\r";

        // SET_CURRENT <motor_number>, <hold_percent>, <run_percent>, <accel_percent>
        // Expecting only one motor per command.
        internal static String CMD_SET_CURRENT = "SET_CURRENT {0},{1},{2},{3}\r";
        internal static String PARSE_SET_CURRENT = "SET_CURRENT";

        // GET_CURRENT <motor_number>,<axis>,<percentage>
        internal static String CMD_GET_CURRENT = "GET_CURRENT {0},{1},{2}\r";
        internal static String PARSE_GET_CURRENT = "GET_CURRENT";

        // SET_MOTOR_MIN_MAX_LIMITS <motor_mask>,<source>,<value>
        internal static String CMD_SET_MOTOR_MIN_MAX_LIMITS = "SET_MOTOR_MIN_MAX_LIMITS {0},{1},{2}\r";

        // GET_MOTOR_MIN_MAX_LIMITS <motor_number>
        internal static String CMD_GET_MOTOR_MIN_MAX_LIMITS = "GET_MOTOR_MIN_MAX_LIMITS {0}\r";
        internal static String PARSE_GET_MOTOR_MIN_MAX_LIMITS = "GET_MOTOR_MIN_MAX_LIMITS"; //"HVMotor GET_MOTOR_MIN_MAX_LIMITS 1,-100000.000000,100000.000000"

        // Set the sensor limits to be overridden in case of a sensor failure
        // SET_OVERRIDE_LIMITS <motor_number>,<setting>
        internal static String CMD_OVERRIDE_LIMIT_SENSORS = "SET_OVERRIDE_LIMIT_SENSORS {0},{1}\r";

        // Set all motors back to their factory settings
        // RESET_MOTORS_TO_FACTORY
        internal static String CMD_RESET_MOTORS_TO_FACTORY = "RESET_MOTORS_TO_FACTORY\r";
    }

    /// <summary>
    /// Generic motor command whose whole text comes from the caller; it has no ParseReply override
    /// and lets the caller choose whether it is synchronous.
    /// </summary>
    class CMotorCommand : CCommand
    {
        /// <summary>
        /// Takes text that is already encoded and hands the array on to the base constructor by
        /// reference.
        /// </summary>
        public CMotorCommand(ref byte[] Addition, bool bSynchronous)
            : base(ref Addition, bSynchronous)
        {
        }
        /// <summary>
        /// Lets a subclass start from an empty command and Append its own bytes, as the classes
        /// below do with the matching CCommand constructor.
        /// </summary>
        protected CMotorCommand(bool bSynchronous)
            : base(bSynchronous)
        { }
        /// <summary>
        /// Formats the template with the arguments and wraps the encoded text in a new
        /// CMotorCommand; for example, CreateCommand(MotorCommandConstants.CMD_STOP_MOTOR, true, 2)
        /// produces "STOP_MOTOR 2\r".
        /// </summary>
        public static CCommand CreateCommand(string strFormat, bool bSynchronous, params object[] parameters)
        {
            string info;
            // A call with no extra arguments gets an empty params array, not null, so formatting
            // still runs and a template with a placeholder throws FormatException. Only an
            // explicit null array takes the verbatim path.
            if (parameters != null)
            {
                StringBuilder tempBuilder = new StringBuilder();
                tempBuilder.AppendFormat(strFormat, parameters);
                info = tempBuilder.ToString();
            }
            else
            {
                info = strFormat;
            }
            byte[] ba = FromStringToByteArray(info);
            return new CMotorCommand(ref ba, bSynchronous);


        }
    }

    /// <summary>
    /// Sets a motor's velocity for one profile type; each number is written with its ToString(), so
    /// (1, 1, 150f) gives "SET_VELOCITY 1,1,150\r".
    /// </summary>
    class CSetMotorSpeed : CCommand
    {
        public CSetMotorSpeed(int motorNum, int profileType, float speed)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_SET_MOTOR_SPEED, motorNum.ToString(), profileType.ToString(), speed.ToString()));
            base.Append(ba);
        }
    }


    /// <summary>
    /// Queries a motor's velocity for one profile type; Speed holds the result after ParseReply has
    /// run, and stays 0 until a matching reply arrives.
    /// </summary>
    class CGetMotorSpeed : CCommand
    {
        private int m_Speed = 0;
        public CGetMotorSpeed(int motorNum, int profileType)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_GET_MOTOR_SPEED, motorNum.ToString(), profileType.ToString()));
            base.Append(ba);
        }

        /// <summary>
        /// Runs the base handling first, then parses only when there is reply text and the device
        /// is a MotorInterface; for any other device the speed keeps its current value.
        /// </summary>
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);

            if (strReply != null && device is MotorInterface)
            {
                // parse out the m_speed
                string[] tokens = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // The value is read at index 5, so a reply needs 6 tokens; a shorter one
                    // leaves the speed at 0.
                    if (tokens.Length >= 6)
                        if (MotorCommandConstants.PARSE_GET_MOTOR_SPEED == tokens[2])
                        {
                            // Invariant culture makes the point-decimal text parse the same under
                            // any locale. Math.Round then rounds halves to the even neighbour, so
                            // 150.5 becomes 150 and 151.5 becomes 152.
                            float fSpeed = float.Parse(tokens[5], CultureInfo.InvariantCulture);
                            m_Speed = (int)Math.Round(fSpeed);
                        }
                }
                catch (FormatException) { }
            }
        }

        internal int Speed
        {
            get { return m_Speed; }
        }
    }

    /// <summary>
    /// Same layout as CSetMotorSpeed with the SET_ACCELERATION template, so (1, 1, 750f) gives
    /// "SET_ACCELERATION 1,1,750\r".
    /// </summary>
    class CSetAcceleration : CCommand
    {
        public CSetAcceleration(int motorNum, int profileType, float accel)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_SET_MOTOR_ACCEL, motorNum.ToString(), profileType.ToString(), accel.ToString()));
            base.Append(ba);
        }
    }

    /// <summary>
    /// Reads back the acceleration; the reply is handled like CGetMotorSpeed's, with
    /// GET_ACCELERATION as the keyword.
    /// </summary>
    class CGetAcceleration : CCommand
    {
        private int m_Accel = 0;
        public CGetAcceleration(int motorNum, int profileType)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_GET_MOTOR_ACCEL, motorNum.ToString(), profileType.ToString()));
            base.Append(ba);
        }

        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);

            if (strReply != null && device is MotorInterface)
            {
                // parse out the m_Accel
                string[] tokens = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // Token 5 is the third number after the keyword: "HVMotor 0 GET_ACCELERATION
                    // 1,1,750.000000" splits into six tokens and yields 750.
                    if (tokens.Length >= 6)
                        if (MotorCommandConstants.PARSE_GET_MOTOR_ACCEL == tokens[2])
                        {
                            float fAccel = float.Parse(tokens[5], CultureInfo.InvariantCulture);
                            m_Accel = (int)Math.Round(fAccel);
                        }
                }
                catch (FormatException) { }
            }
        }

        internal int Acceleration
        {
            get { return m_Accel; }
        }
    }

    /// <summary>
    /// Same layout as CSetAcceleration with the SET_DECELERATION template.
    /// </summary>
    class CSetDeceleration : CCommand
    {
        public CSetDeceleration(int motorNum, int profileType, float decel)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_SET_MOTOR_DECEL, motorNum.ToString(), profileType.ToString(), decel.ToString()));
            base.Append(ba);
        }
    }

    /// <summary>
    /// Reads back the deceleration, parsed the same way as the acceleration with GET_DECELERATION
    /// as the keyword.
    /// </summary>
    class CGetDeceleration : CCommand
    {
        private int m_Decel = 0;
        public CGetDeceleration(int motorNum, int profileType)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_GET_MOTOR_DECEL, motorNum.ToString(), profileType.ToString()));
            base.Append(ba);
        }

        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);

            if (strReply != null && device is MotorInterface)
            {
                // parse out the m_Decel
                string[] tokens = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // The value is read at index 5, so six tokens are required; a reply that ends
                    // after the profile type is ignored instead of raising an index error.
                    if (tokens.Length >= 6)
                        if (MotorCommandConstants.PARSE_GET_MOTOR_DECEL == tokens[2])
                        {
                            float fDecel = float.Parse(tokens[5], CultureInfo.InvariantCulture);
                            m_Decel = (int)Math.Round(fDecel);
                        }
                }
                catch (FormatException) { }
            }
        }

        internal int Deceleration
        {
            get { return m_Decel; }
        }
    }

    /// <summary>
    /// Sends the mode as a bare integer, so (0, 1) gives "SET_STEPPING_MODE 0,1\r".
    /// </summary>
    class CSetSteppingMode : CCommand
    {
        public CSetSteppingMode(int motorNum, int steppingMode)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_SET_STEPPING_MODE, motorNum.ToString(), steppingMode.ToString()));
            base.Append(ba);
        }
    }

    /// <summary>
    /// Queries the stepping mode of one motor; SteppingMode stays 0 until a matching reply is
    /// parsed.
    /// </summary>
    class CGetSteppingMode : CCommand
    {
        private int m_steppingMode = 0;
        public CGetSteppingMode(int motorNum)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_GET_STEPPING_MODE, motorNum.ToString()));
            base.Append(ba);
        }

        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);

            if (strReply != null && device is MotorInterface)
            {
                // parse out the m_steppingMode
                string[] tokens = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // The mode is the token right after the motor number, index 4, so five tokens
                    // suffice: "HVMotor 0 GET_STEPPING_MODE 0,1" yields mode 1.
                    if (tokens.Length >= 5)
                        if (MotorCommandConstants.PARSE_GET_STEPPING_MODE == tokens[2])
                        {
                            // Int32.Parse rejects fractional text such as "1.000000" with a
                            // FormatException; the catch swallows it and the previous mode is
                            // kept.
                            m_steppingMode = Int32.Parse(tokens[4]);
                        }
                }
                catch (FormatException) { }
            }
        }

        internal int SteppingMode
        {
            get { return m_steppingMode; }
        }
    }

    /// <summary>
    /// Moves by a relative amount. A float with no fraction prints without a decimal point, so (1,
    /// -4360f) gives "SET_REL_POSITION 1,-4360\r".
    /// </summary>
    class CSetRelPosition : CCommand
    {
        public CSetRelPosition(int motorNum, float steps)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_SET_REL_POSITION, motorNum.ToString(), steps.ToString()));
            base.Append(ba);
        }
    }

    /// <summary>
    /// Absolute counterpart of CSetRelPosition, with the same argument layout.
    /// </summary>
    class CSetAbsPosition : CCommand
    {
        public CSetAbsPosition(int motorNum, float steps)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_SET_ABS_POSITION, motorNum.ToString(), steps.ToString()));
            base.Append(ba);
        }
    }

    /// <summary>
    /// Reads a motor's position; Position keeps the rounded value of token 5 from the last matching
    /// reply.
    /// </summary>
    class CGetPosition : CCommand
    {
        private int m_position = 0;
        public CGetPosition(int motorNum)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_GET_POSITION, motorNum.ToString()));
            base.Append(ba);
        }

        /// <summary>
        /// As with the other readers, parsing runs only for a non-null reply from a MotorInterface
        /// device.
        /// </summary>
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);

            if (strReply != null && device is MotorInterface)
            {
                // parse out the m_position
                string[] tokens = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (tokens.Length >= 6)
                        if (MotorCommandConstants.PARSE_GET_POSITION == tokens[2])
                        {
                            // For "HVMotor 0 GET_POSITION 1,-0.000000,-4360" the step count -4360
                            // is token 5.
                            float fPosition = float.Parse(tokens[5]);
                            // A whole step count such as -4360 passes through unchanged; a
                            // fractional value would be rounded half to even.
                            m_position = (int)Math.Round(fPosition);
                        }
                }
                catch (FormatException) { }
            }
        }

        internal int Position
        {
            get { return m_position; }
        }
    }

    /// <summary>
    /// Homes the axes chosen by a bit mask (0x01 X, 0x02 Y, 0x04 Z), so a mask of 5 sends
    /// "HOME_MOTOR 5\r" and homes X and Z.
    /// </summary>
    class CHomeMotors : CCommand
    {
        public CHomeMotors(int motorMask)
            : base(true)	// Synchronous
        {
            byte[] ba = FromStringToByteArray(
                        String.Format(MotorCommandConstants.CMD_HOME_MOTOR, motorMask.ToString()));
            base.Append(ba);
        }
    }
}
