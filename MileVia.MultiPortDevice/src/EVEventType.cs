/*
 * Maps fixed integer codes to named status, error and completion conditions, from 0 for No_Error
 * up to 74 for LiquidSensorDetected. Every member sets its number explicitly, so each name's value
 * comes from its initializer rather than its position in the list. Members can be cast to and from
 * int, and converting a member to string gives its name.
 */
namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// The underlying type is int by default, so each member compares and casts as its integer
    /// value; for example, (int)EVEventType.Motion_Completed is 23 and (EVEventType)23 is
    /// Motion_Completed.
    /// </summary>
    public enum EVEventType
    {
        /// <summary>
        /// Zero is the default value of any enum, so default(EVEventType) and an unassigned field
        /// or array element of this type both read as No_Error.
        /// </summary>
        No_Error                                 = 0,
        Resource_Not_Available                   = 1,
        Device_Not_Connected                     = 2,
        Device_Not_Responding                    = 3,
        Device_Malfunctioning                    = 4,
        Hardware_Malfunction                     = 5,
        Network_Error                            = 6,
        Out_Of_Memory                            = 7,
        Invalid_Function_Argument                = 8,
        Software_Error                           = 9,
        Data_Buffer_Filling                      = 10,
        Data_Buffer_Empty                        = 11,
        Data_Buffer_Full                         = 12,
        Processor_Overload                       = 13,
        Parameter_Out_Of_Bounds                  = 14,
        Invalid_Mode                             = 15,
        Invalid_Command                          = 16,
        Script_Compile                           = 17,
        Script_Execution                         = 18,
        Script_Aborted                           = 19,
        Cartridge_Removed                        = 20,
        Cartridge_Inserted                       = 21,
        Eeprom_Data_Not_Valid                    = 22,
        /// <summary>
        /// Motion_Completed (23) and the six Motion_Completed_ variants (42 to 47) are separate
        /// members, so code that compares against 23 alone does not match 42 to 47.
        /// </summary>
        Motion_Completed                         = 23,
        Hard_Limit_Reached                       = 24,
        Robot_Is_Homing                          = 25,
        Robot_Is_Not_Homed                       = 26,
        Position_Not_Defined                     = 27,
        Reference_Position_Not_Defined           = 28,
        Plate_Not_Defined                        = 29,
        Out_Of_Hard_Limit                        = 30,
        Motion_Not_Complete                      = 31,
        AutoFocus_Home_Complete                  = 32,
        AutoFocus_Home_Failed                    = 33,
        Plate_Not_Present                        = 34,
        Plate_Present_Already                    = 35,
        Stacker_Not_Present                      = 36,
        Stacker_Empty                            = 37,
        Stacker_Full                             = 38,
        Plate_Feeder_Home_Complete               = 39,
        Plate_Feeder_Home_Failed                 = 40,
        Motion_Blocked                           = 41,
        Motion_Completed_PltStkToSip             = 42,
        Motion_Completed_PltSipToStk             = 43,
        Motion_Completed_UnLdPltFrmStk           = 44,
        Motion_Completed_UnLdPltFrmSip           = 45,
        Motion_Completed_LdPltToStk              = 46,
        Motion_Completed_LdPltToSip              = 47,
        System_Home_All_Completed                = 48,
        System_Home_All_Failed                   = 49,
        Pressure_Not_Reached                     = 50,
        Screening_Aborted                        = 51,
        Command_Aborted                          = 52,
        StkSwpStopped                            = 53,
        Peltier_Temp_Out_of_Range                = 54,
        Post_Write_Zero_Fail                     = 55,
        Post_Write_AllOnes_Fail                  = 56,
        Post_Write_Fives_Fail                    = 57,
        Post_Write_A_Fail                        = 58,
        /// <summary>
        /// The Post_ members occupy the unbroken range 55 through 67.
        /// </summary>
        Post_Data_BitWalk_Fail                   = 59,
        Post_Addr_1st_Fail                       = 60,
        Post_Addr_BitWalk_Fail                   = 61,
        Post_Addr_Last_Fail                      = 62,
        Post_Addr_Reset_Fail                     = 63,
        Post_Pressure_Fail                       = 64,
        Post_Priming_Fail                        = 65,
        Post_Therocouple_Fail                    = 66,
        Post_Heater_Fail                         = 67,
        MotorDriverError                         = 68,
        MotorNotReady                            = 69,
        DegasserPumpLeak                         = 70,
        OutOfCalibratedRange                     = 71,
        /// <summary>
        /// No member is assigned 72, so the values jump from 71 to 73; casting 72 to EVEventType
        /// still compiles and runs, but Enum.IsDefined returns false for it and ToString returns
        /// "72".
        /// </summary>
        HeaterNoReachSetPoint                    = 73,
        /// <summary>
        /// At 74, this is the largest value; the trailing comma after it is legal C#.
        /// </summary>
        LiquidSensorDetected                     = 74,
    }
} 
