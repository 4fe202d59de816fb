/*
 * Exposes five hardware devices (motor, system, temperature, X-ray and digital/analog I/O) through
 * static functions that take a device pointer t but read no state through it. Every call goes to
 * the matching IVISDevices singleton instead. The connect functions create the singleton and
 * initialize it. Each command first asks its device's GetConnectionStatus, which returns 0, 49 or
 * 50. It runs the device call only on 0, and usually reports the device's command status read
 * right after. The rest of the class handles module loading and unloading.
 * LanguageSupportInitialize keeps a failure message in a GCHandle stored at t and counts domains
 * in domainCount; Cleanup, DomainUnload and ExitCallbackHandler undo that work, while a
 * reference-counted lock and encoded exit-callback tables back the atexit lists.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// Fixed-address static so native code and the unload handler share one location across
    /// appdomains.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainUnloadHandled;
    /// <summary>
    /// Each FixedAddressValueType field below has one fixed storage location; the matching Reset
    /// function sets this one back to b.Progress.NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static b.Progress vtablesProgress;
    /// <summary>
    /// ResetAppDomainProgress returns this to NotStarted; nothing else in this class assigns it.
    /// </summary>
    [FixedAddressValueType]
    internal static b.Progress appDomainProgress;
    [FixedAddressValueType]
    internal static int domainInitialized;
    [FixedAddressValueType]
    internal static bool nativeInitialized;
    [FixedAddressValueType]
    internal static b.Progress nativeProgress;
    /// <summary>
    /// ResetProcessProgress returns this to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static b.Progress processProgress;
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;
    [FixedAddressValueType]
    internal unsafe static void* lockHandle;
    [FixedAddressValueType]
    internal static int lockCount;
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Windows DecodePointer reverses EncodePointer; the ReliabilityContract lets it be called
    /// inside constrained regions.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    /// <summary>
    /// Windows EncodePointer; both exit-table initializers store their table addresses only through
    /// this call.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    /// <summary>
    /// Declared with MethodImplOptions.Unmanaged, so the call binds to a native entry point and is
    /// not a DLL import.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* _getFiberPtrId();

    /// <summary>
    /// C runtime exit processing that does not end the process; ExitCallbackHandler calls it only
    /// while nativeCrtInitialized is set.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_cexit", SetLastError = true)]
    internal extern static void _cexit();

    /// <summary>
    /// Windows Sleep, with the wait given in milliseconds.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sleep", SetLastError = true)]
    internal extern static void Sleep(uint p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "abort", SetLastError = true)]
    internal extern static void abort();

    /// <summary>
    /// Native entry point like _getFiberPtrId, bound through MethodImplOptions.Unmanaged and not
    /// through DllImport.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void __security_init_cookie();

    /// <summary>
    /// Imported with the Cdecl convention from the runtime library named in the DllImport.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__FrameUnwindFilter", SetLastError = true)]
    internal extern static unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Copy and construct only return t; neither reads source nor writes through t. Every motor
    /// call below takes its state from the shared MotorInterface instance, so two MotorControl
    /// pointers act on the same device.
    /// </summary>
    internal unsafe static MotorControl* MotorControlCopy(MotorControl* t, MotorControl* source) => t;

    internal unsafe static MotorControl* MotorControlConstruct(MotorControl* t) => t;

    /// <summary>
    /// Does nothing, so destroying a MotorControl leaves the device connected; MotorDisconnect has
    /// to be called for that.
    /// </summary>
    internal unsafe static void MotorControlDestruct(MotorControl* t)
    {
    }

    /// <summary>
    /// Creates the single motor interface instance and initializes it if Connect succeeds. If
    /// Connect fails but an already-connected, initialized instance reports ready, it is
    /// initialized again and treated as a success. Otherwise the result is 1.
    /// </summary>
    internal unsafe static Status MotorConnect(MotorControl* t)
    {
        // Stays 1 unless one of the two branches below succeeds.
        Status result = (Status)1;
        global::IVISDevices.MotorInterface.CreateOnlyInstance();
        // Connect is tried on every call, even when the instance is already connected. The
        // readiness fallback is used only when Connect returns false.
        if (global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().Connect())
        {
            global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().Initialize(true);
            result = (Status)0;
        }
        else if (MotorIsReady(t))
        {
            // Reached when Connect returned false but the instance is initialized and connected,
            // for example on a second MotorConnect after a successful first one. Initialize(true)
            // then runs again on the live instance.
            global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().Initialize(true);
            result = (Status)0;
        }
        // Example: Connect true gives 0. Connect false on an instance that was never initialized
        // gives 1.
        return result;
    }

    /// <summary>
    /// Returns 50 when no instance exists, 0 when Disconnect succeeds, and 1 otherwise.
    /// </summary>
    internal unsafe static Status MotorDisconnect(MotorControl* t)
    {
        // The accessor is called separately for the null check and for Disconnect. 50 matches
        // MotorGetConnectionStatus's initialized-but-not-connected code, so the value alone cannot
        // tell a missing instance from a disconnected one.
        if (global::IVISDevices.MotorInterface.GetMotorInterfaceInstance() == null)
        {
            return (Status)50;
        }
        return (Status)(global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().Disconnect() ? 0 : 1);
    }

    /// <summary>
    /// Calls Initialize(true) with no null or connection check, unlike the gated commands. With no
    /// instance the member call throws NullReferenceException, so this must follow MotorConnect.
    /// </summary>
    internal unsafe static void MotorInitialize(MotorControl* t)
    {
        global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().Initialize(true);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool MotorIsReady(MotorControl* t)
    {
        // All three must hold: the instance exists, is initialized and is connected. The order
        // ensures IsInitialized and IsConnected are only called on a non-null instance.
        if (global::IVISDevices.MotorInterface.GetMotorInterfaceInstance() == null)
        {
            return false;
        }
        if (!global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().IsInitialized())
        {
            return false;
        }
        return global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().IsConnected();
    }

    /// <summary>
    /// Returns 49 when there is no instance or it is not initialized, 50 when it is initialized but
    /// not connected, and 0 when ready. The other motor calls gate on this 0.
    /// </summary>
    internal unsafe static Status MotorGetConnectionStatus(MotorControl* t)
    {
        // The && short-circuits, so IsInitialized is never called on null. Example: an instance
        // that exists but was never initialized gives 49, the same as no instance at all.
        if (global::IVISDevices.MotorInterface.GetMotorInterfaceInstance() != null && global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().IsInitialized())
        {
            if (global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().IsConnected())
            {
                return (Status)0;
            }
            return (Status)50;
        }
        return (Status)49;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool MotorGetHomeSensor(MotorControl* t, int motor)
    {
        // A false result is also what a disconnected device returns, so false alone does not show
        // the sensor value.
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return false;
        }
        // The motor number is passed through unchanged; it is not range-checked here.
        return global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetHomeSensorValue(motor);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool MotorIsMoving(MotorControl* t, int motor)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return false;
        }
        // When disconnected, both MotorIsMoving and MotorIsStopped return false, so "not moving"
        // does not mean stopped.
        return global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetState(motor) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool MotorIsStopped(MotorControl* t, int motor)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return false;
        }
        // State 0 is the only value treated as stopped. While connected this is the exact
        // complement of MotorIsMoving.
        return global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetState(motor) == 0;
    }

    /// <summary>
    /// Returns 0 for any motor without checking the connection or calling the device.
    /// </summary>
    internal unsafe static int MotorGetFirstValue(MotorControl* t, int nMotor)
    {
        return 0;
    }

    /// <summary>
    /// Like MotorGetFirstValue, this gives 0 for every nMotor and every connection state.
    /// </summary>
    internal unsafe static int MotorGetSecondValue(MotorControl* t, int nMotor)
    {
        return 0;
    }

    internal unsafe static Status MotorSetAcceleration(MotorControl* t, int motor, int accel, int profileType)
    {
        // GetConnectionStatus is called a second time for the returned value, so the code reported
        // is taken from a fresh check.
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            // Failures pass the connection status through, so callers see 49 or 50 instead of a
            // device result.
            return MotorGetConnectionStatus(t);
        }
        // The device call takes profileType before accel, the reverse of this function's parameter
        // order. Its int result is cast straight to Status.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().SetAcceleration(motor, profileType, accel);
    }

    internal unsafe static int MotorGetAcceleration(MotorControl* t, int motor, int profileType)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            // Through the int return this status shares its range with real acceleration values,
            // so 49 or 50 can be read as an acceleration.
            return (int)MotorGetConnectionStatus(t);
        }
        // On success the device value is returned unchanged, with no conversion between profiles.
        return global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetAcceleration(motor, profileType);
    }

    internal unsafe static Status MotorSetDeceleration(MotorControl* t, int motor, int decel, int profileType)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // decel is moved after profileType to fit the device's (motor, profileType, value) order,
        // as in MotorSetAcceleration.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().SetDeceleration(motor, profileType, decel);
    }

    internal unsafe static int MotorGetDeceleration(MotorControl* t, int motor, int profileType)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return (int)MotorGetConnectionStatus(t);
        }
        // Same pattern as MotorGetAcceleration: a connected device returns its raw deceleration.
        return global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetDeceleration(motor, profileType);
    }

    internal unsafe static Status MotorSetSpeed(MotorControl* t, int motor, int speed, int profileType)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // speed is also passed after profileType, in the device's argument order.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().SetSpeed(motor, profileType, speed);
    }

    internal unsafe static int MotorGetSpeed(MotorControl* t, int motor, int profileType)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return (int)MotorGetConnectionStatus(t);
        }
        // A disconnected device returns 49 or 50 through this int, the same range a real speed can
        // have.
        return global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetSpeed(motor, profileType);
    }

    internal unsafe static Status MotorMoveRelative(MotorControl* t, int motor, int steps)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // steps is passed to SetRelPosition unchanged, and the device result becomes the Status.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().SetRelPosition(motor, steps);
    }

    internal unsafe static Status MotorMoveAbsolute(MotorControl* t, int motor, int steps)
    {
        // Unlike the other motor commands, this gates on MotorIsReady and always reports 50 when
        // not ready, even when the instance is missing or uninitialized.
        if (!MotorIsReady(t))
        {
            return (Status)50;
        }
        // Example: an instance that exists but was never initialized gives 49 from the other motor
        // commands but 50 here.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().SetAbsPosition(motor, steps);
    }

    internal unsafe static Status MotorGetPosition(MotorControl* t, int motor, int* steps, [MarshalAs(UnmanagedType.U1)] bool cached, int stepsPerRevolution)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // The position is read once into num, so the raw value stored and the wrapped value below
        // come from the same reading.
        int num = global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetPosition(motor);
        *steps = num;
        // With a positive stepsPerRevolution the raw position is wrapped into one revolution, for
        // example 1030 with 400 per revolution gives 230. C# remainder keeps the sign, so -30
        // stays -30. A zero or negative value leaves the raw position as it is. The cached flag is
        // never read.
        if (stepsPerRevolution > 0)
        {
            *steps = num % stepsPerRevolution;
        }
        // The status comes from the device's last command status, read after the position, not
        // from the GetPosition call itself.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status MotorHome(MotorControl* t, int motorMask, int maxWaitTimeMS)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // motorMask and maxWaitTimeMS go to HomeMotors unchanged, and its int result is cast to
        // Status.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().HomeMotors(motorMask, maxWaitTimeMS);
    }

    internal unsafe static Status MotorStart(MotorControl* t, int motor)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // Takes a single motor number, where MotorStartMany and MotorStop take a mask.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().StartMotor(motor);
    }

    internal unsafe static Status MotorStartMany(MotorControl* t, int motorMask, int maxWaitTimeMS)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // motorMask and maxWaitTimeMS are passed through as given.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().StartMotors(motorMask, maxWaitTimeMS);
    }

    internal unsafe static Status MotorStartScan(MotorControl* t, int motor, int steps, int ms_delay, int count)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // steps, ms_delay and count reach StartMotorScan in the same order as the parameters.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().StartMotorScan(motor, steps, ms_delay, count);
    }

    internal unsafe static Status MotorStop(MotorControl* t, int motorMask)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // motorMask is handed to StopMotors unchanged.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().StopMotors(motorMask);
    }

    internal unsafe static Status MotorGetState(MotorControl* t, int motor)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // The raw device state is returned as a Status. A state of 49 or 50 would therefore look
        // the same as a connection failure.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetState(motor);
    }

    internal unsafe static Status MotorSetLimits(MotorControl* t, int motor, float minLimit, float maxLimit)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // The limits are floats, while positions elsewhere are int steps; both minLimit and
        // maxLimit are passed unchanged.
        return (Status)global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().SetMotorMinMaxLimits(motor, minLimit, maxLimit);
    }

    internal unsafe static Status MotorGetEventMessage(MotorControl* t, char* msgBuffer, int* eventCode)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        // The message is written first, then the event code. The returned status depends only on
        // the message length GetEventMsg returns.
        int num = global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetEventMsg(msgBuffer);
        *eventCode = global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetEventCode();
        // A message length of zero or less is reported as 1, even though eventCode has already
        // been written.
        return (Status)(num <= 0 ? 1 : 0);
    }

    /// <summary>
    /// Same order and result rule as MotorGetEventMessage, using the error message and error code.
    /// </summary>
    internal unsafe static Status MotorGetErrorMessage(MotorControl* t, char* msgBuffer, int* errorCode)
    {
        if ((int)MotorGetConnectionStatus(t) != 0)
        {
            return MotorGetConnectionStatus(t);
        }
        int num = global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetErrorMsg(msgBuffer);
        *errorCode = global::IVISDevices.MotorInterface.GetMotorInterfaceInstance().GetErrorCode();
        return (Status)(num <= 0 ? 1 : 0);
    }

    /// <summary>
    /// Like the motor wrapper, copy and construct only return t, and every system call uses the
    /// shared SystemDevice instance.
    /// </summary>
    internal unsafe static SystemDevice* SystemDeviceCopy(SystemDevice* t, SystemDevice* source) => t;

    internal unsafe static SystemDevice* SystemDeviceConstruct(SystemDevice* t) => t;

    /// <summary>
    /// Does nothing, so the system device stays connected until SystemDisconnect runs.
    /// </summary>
    internal unsafe static void SystemDeviceDestruct(SystemDevice* t)
    {
    }

    /// <summary>
    /// Same connect-or-reuse pattern as MotorConnect, for the system device.
    /// </summary>
    internal unsafe static Status SystemConnect(SystemDevice* t)
    {
        Status result = (Status)1;
        global::IVISDevices.SystemDevice.CreateOnlyInstance();
        if (global::IVISDevices.SystemDevice.GetSystemDeviceInstance().Connect())
        {
            global::IVISDevices.SystemDevice.GetSystemDeviceInstance().Initialize(true);
            result = (Status)0;
        }
        else if (SystemIsReady(t))
        {
            // Fallback used when Connect returns false but the device is already initialized and
            // connected; Initialize(true) is repeated.
            global::IVISDevices.SystemDevice.GetSystemDeviceInstance().Initialize(true);
            result = (Status)0;
        }
        return result;
    }

    /// <summary>
    /// 50 when there is no instance, otherwise 0 or 1 according to Disconnect's bool.
    /// </summary>
    internal unsafe static Status SystemDisconnect(SystemDevice* t)
    {
        if (global::IVISDevices.SystemDevice.GetSystemDeviceInstance() == null)
        {
            return (Status)50;
        }
        return (Status)(global::IVISDevices.SystemDevice.GetSystemDeviceInstance().Disconnect() ? 0 : 1);
    }

    /// <summary>
    /// No check before Initialize(true), so a missing instance throws NullReferenceException.
    /// </summary>
    internal unsafe static void SystemInitialize(SystemDevice* t)
    {
        global::IVISDevices.SystemDevice.GetSystemDeviceInstance().Initialize(true);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool SystemIsReady(SystemDevice* t)
    {
        if (global::IVISDevices.SystemDevice.GetSystemDeviceInstance() == null)
        {
            return false;
        }
        if (!global::IVISDevices.SystemDevice.GetSystemDeviceInstance().IsInitialized())
        {
            return false;
        }
        return global::IVISDevices.SystemDevice.GetSystemDeviceInstance().IsConnected();
    }

    internal unsafe static Status SystemGetConnectionStatus(SystemDevice* t)
    {
        // Same three-way code as the motor version: 0 ready, 50 initialized but not connected, 49
        // otherwise.
        if (global::IVISDevices.SystemDevice.GetSystemDeviceInstance() != null && global::IVISDevices.SystemDevice.GetSystemDeviceInstance().IsInitialized())
        {
            if (global::IVISDevices.SystemDevice.GetSystemDeviceInstance().IsConnected())
            {
                return (Status)0;
            }
            return (Status)50;
        }
        return (Status)49;
    }

    internal unsafe static int SystemGetFirmwareVersion(SystemDevice* t, char* version)
    {
        if ((int)SystemGetConnectionStatus(t) != 0)
        {
            // Through the int return this status is indistinguishable from a firmware result of 49
            // or 50.
            return (int)SystemGetConnectionStatus(t);
        }
        // version is handed to FirmwareVersion as given, and that call's int result is returned
        // unchanged.
        return global::IVISDevices.SystemDevice.GetSystemDeviceInstance().FirmwareVersion(version);
    }

    internal unsafe static int SystemPeek(SystemDevice* t, int address)
    {
        if ((int)SystemGetConnectionStatus(t) != 0)
        {
            return (int)SystemGetConnectionStatus(t);
        }
        // When disconnected this returns 49 or 50 in place of the value at the address.
        return global::IVISDevices.SystemDevice.GetSystemDeviceInstance().Peek(address);
    }

    internal unsafe static void SystemPoke(SystemDevice* t, int address, int value)
    {
        // When not connected the write is dropped silently; there is no status to report it.
        if ((int)SystemGetConnectionStatus(t) == 0)
        {
            global::IVISDevices.SystemDevice.GetSystemDeviceInstance().Poke(address, value);
        }
    }

    /// <summary>
    /// Copy and construct only return t; temperature state lives in the shared TemperatureInterface
    /// instance.
    /// </summary>
    internal unsafe static TemperatureControl* TemperatureControlCopy(TemperatureControl* t, TemperatureControl* source) => t;

    internal unsafe static TemperatureControl* TemperatureControlConstruct(TemperatureControl* t) => t;

    /// <summary>
    /// Does nothing; the device stays connected until TemperatureDisconnect.
    /// </summary>
    internal unsafe static void TemperatureControlDestruct(TemperatureControl* t)
    {
    }

    internal unsafe static Status TemperatureConnect(TemperatureControl* t)
    {
        Status result = (Status)1;
        global::IVISDevices.TemperatureInterface.CreateOnlyInstance();
        // Same connect-or-reuse pattern as MotorConnect: Connect first, then a readiness fallback,
        // 1 if both fail.
        if (global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().Connect())
        {
            global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().Initialize(true);
            result = (Status)0;
        }
        else if (TemperatureIsReady(t))
        {
            global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().Initialize(true);
            result = (Status)0;
        }
        return result;
    }

    /// <summary>
    /// 50 with no instance, otherwise 0 or 1 from Disconnect.
    /// </summary>
    internal unsafe static Status TemperatureDisconnect(TemperatureControl* t)
    {
        if (global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance() == null)
        {
            return (Status)50;
        }
        return (Status)(global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().Disconnect() ? 0 : 1);
    }

    /// <summary>
    /// Calls Initialize(true) with no null check, so it relies on TemperatureConnect having created
    /// the instance.
    /// </summary>
    internal unsafe static void TemperatureInitialize(TemperatureControl* t)
    {
        global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().Initialize(true);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool TemperatureIsReady(TemperatureControl* t)
    {
        // Checks presence, then initialization, then connection, and stops at the first failure.
        if (global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance() == null)
        {
            return false;
        }
        if (!global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().IsInitialized())
        {
            return false;
        }
        return global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().IsConnected();
    }

    internal unsafe static Status TemperatureGetConnectionStatus(TemperatureControl* t)
    {
        // Returns 0, 50 or 49 by the same rules as MotorGetConnectionStatus; every temperature
        // command below gates on 0.
        if (global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance() != null && global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().IsInitialized())
        {
            if (global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().IsConnected())
            {
                return (Status)0;
            }
            return (Status)50;
        }
        return (Status)49;
    }

    internal unsafe static Status TemperatureSetEnable(TemperatureControl* t, [MarshalAs(UnmanagedType.U1)] bool enable)
    {
        if ((int)TemperatureGetConnectionStatus(t) != 0)
        {
            return TemperatureGetConnectionStatus(t);
        }
        // The setter reports nothing itself; the result is the device's command status read right
        // after it.
        global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().SetTempEnable(enable);
        return (Status)global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetCommandStatus();
    }

    /// <summary>
    /// *rawValue is written before the command status is read, so it holds the device's reading
    /// even when the returned status is nonzero.
    /// </summary>
    internal unsafe static Status TemperatureReadThermistor(TemperatureControl* t, int* rawValue)
    {
        if ((int)TemperatureGetConnectionStatus(t) != 0)
        {
            return TemperatureGetConnectionStatus(t);
        }
        *rawValue = global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().ReadThermistor();
        return (Status)global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status TemperatureSetSetPoint(TemperatureControl* t, float setPoint)
    {
        if ((int)TemperatureGetConnectionStatus(t) != 0)
        {
            return TemperatureGetConnectionStatus(t);
        }
        // The float set point goes to the device as is; the result is the command status read
        // afterwards.
        global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().SetTemperatureSetPoint(setPoint);
        return (Status)global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetCommandStatus();
    }

    /// <summary>
    /// *setPoint is written only when connected; a disconnected call leaves it untouched.
    /// </summary>
    internal unsafe static Status TemperatureGetSetPoint(TemperatureControl* t, float* setPoint)
    {
        if ((int)TemperatureGetConnectionStatus(t) != 0)
        {
            return TemperatureGetConnectionStatus(t);
        }
        *setPoint = global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetTemperatureSetPoint();
        return (Status)global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetCommandStatus();
    }

    /// <summary>
    /// Like the other getters, the value is written first, then the command status is read and
    /// returned.
    /// </summary>
    internal unsafe static Status TemperatureGetValue(TemperatureControl* t, float* tempValue)
    {
        if ((int)TemperatureGetConnectionStatus(t) != 0)
        {
            return TemperatureGetConnectionStatus(t);
        }
        *tempValue = global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetTemperature();
        return (Status)global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status TemperatureGetEventMessage(TemperatureControl* t, char* msgBuffer, int* eventCode)
    {
        if ((int)TemperatureGetConnectionStatus(t) != 0)
        {
            return TemperatureGetConnectionStatus(t);
        }
        // The message is written before the event code; a length of zero or less gives 1.
        int num = global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetEventMsg(msgBuffer);
        *eventCode = global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetEventCode();
        return (Status)(num <= 0 ? 1 : 0);
    }

    internal unsafe static Status TemperatureGetErrorMessage(TemperatureControl* t, char* msgBuffer, int* errorCode)
    {
        if ((int)TemperatureGetConnectionStatus(t) != 0)
        {
            return TemperatureGetConnectionStatus(t);
        }
        // The error message is written before the error code, and the result rule is the same as
        // for the event message.
        int num = global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetErrorMsg(msgBuffer);
        *errorCode = global::IVISDevices.TemperatureInterface.GetTemperatureInterfaceInstance().GetErrorCode();
        return (Status)(num <= 0 ? 1 : 0);
    }

    /// <summary>
    /// Copy and construct only return t; X-ray state lives in the shared XRayInterface instance.
    /// </summary>
    internal unsafe static XRayControl* XRayControlCopy(XRayControl* t, XRayControl* source) => t;

    internal unsafe static XRayControl* XRayControlConstruct(XRayControl* t) => t;

    /// <summary>
    /// Does nothing; XRayDisconnect is the only call here that disconnects the device.
    /// </summary>
    internal unsafe static void XRayControlDestruct(XRayControl* t)
    {
    }

    internal unsafe static Status XRayConnect(XRayControl* t)
    {
        Status result = (Status)1;
        global::IVISDevices.XRayInterface.CreateOnlyInstance();
        // Same connect-or-reuse pattern as the other devices.
        if (global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().Connect())
        {
            global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().Initialize(true);
            result = (Status)0;
        }
        else if (XRayIsReady(t))
        {
            global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().Initialize(true);
            result = (Status)0;
        }
        return result;
    }

    /// <summary>
    /// 50 with no instance, otherwise 0 or 1 from Disconnect.
    /// </summary>
    internal unsafe static Status XRayDisconnect(XRayControl* t)
    {
        if (global::IVISDevices.XRayInterface.GetXRayInterfaceInstance() == null)
        {
            return (Status)50;
        }
        return (Status)(global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().Disconnect() ? 0 : 1);
    }

    /// <summary>
    /// No check before Initialize(true), so the instance must already exist.
    /// </summary>
    internal unsafe static void XRayInitialize(XRayControl* t)
    {
        global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().Initialize(true);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayIsReady(XRayControl* t)
    {
        // The readiness checks run in order and stop at the first false.
        if (global::IVISDevices.XRayInterface.GetXRayInterfaceInstance() == null)
        {
            return false;
        }
        if (!global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().IsInitialized())
        {
            return false;
        }
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().IsConnected();
    }

    internal unsafe static Status XRayGetConnectionStatus(XRayControl* t)
    {
        // Same 0, 50 or 49 result as the other connection-status functions; every X-ray command
        // below gates on 0.
        if (global::IVISDevices.XRayInterface.GetXRayInterfaceInstance() != null && global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().IsInitialized())
        {
            if (global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().IsConnected())
            {
                return (Status)0;
            }
            return (Status)50;
        }
        return (Status)49;
    }

    internal unsafe static Status XRaySetVoltage(XRayControl* t, float value, [MarshalAs(UnmanagedType.U1)] bool calibrated)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return XRayGetConnectionStatus(t);
        }
        // calibrated selects whether the value passes through the slope and offset set by
        // XRaySetVoltageCalibration.
        global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().SetXRayVoltage(value, calibrated);
        return (Status)global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status XRaySetVoltageCalibration(XRayControl* t, float slope, float offset)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return XRayGetConnectionStatus(t);
        }
        // Slope and offset are sent in one call, and the command status read afterwards is
        // returned.
        global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().SetXRayVoltageCal(slope, offset);
        return (Status)global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status XRaySetCurrent(XRayControl* t, float value, [MarshalAs(UnmanagedType.U1)] bool calibrated)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return XRayGetConnectionStatus(t);
        }
        // Same pattern as XRaySetVoltage, using the current setter; calibrated is passed through.
        global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().SetXRayCurrent(value, calibrated);
        return (Status)global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status XRaySetCurrentCalibration(XRayControl* t, float slope, float offset)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return XRayGetConnectionStatus(t);
        }
        // Current calibration goes through its own setter, separate from the voltage calibration.
        global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().SetXRayCurrentCal(slope, offset);
        return (Status)global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status XRayGetVoltage(XRayControl* t, int* voltage, [MarshalAs(UnmanagedType.U1)] bool calibrated)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return XRayGetConnectionStatus(t);
        }
        *voltage = global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetXRayVoltage(calibrated);
        // *voltage is an int although XRaySetVoltage takes a float; the reading is stored, then
        // the command status is returned.
        return (Status)global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status XRayGetCurrent(XRayControl* t, int* current, [MarshalAs(UnmanagedType.U1)] bool calibrated)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return XRayGetConnectionStatus(t);
        }
        *current = global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetXRayCurrent(calibrated);
        // The current reading is written first, then the command status is read and returned.
        return (Status)global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status XRaySetEnable(XRayControl* t, [MarshalAs(UnmanagedType.U1)] bool enable)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return XRayGetConnectionStatus(t);
        }
        // The device setter returns nothing, so the command status read right after it is the
        // result.
        global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().SetXRayEnable(enable);
        return (Status)global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status XRaySetSolenoid(XRayControl* t, [MarshalAs(UnmanagedType.U1)] bool enable)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return XRayGetConnectionStatus(t);
        }
        // Same write-then-read-status pattern as XRaySetEnable.
        global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().SetSolenoid(enable);
        return (Status)global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetCommandStatus();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayGetStatus(XRayControl* t)
    {
        // Every interlock and status query below returns false when disconnected, so false cannot
        // tell an open switch from no connection.
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return false;
        }
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetXRayStatus();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayGetFanStatus(XRayControl* t)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return false;
        }
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetFanStatus();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayGetInterlockStatus(XRayControl* t)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return false;
        }
        // Like the status query above, this gives false both for a false device reading and for a
        // missing connection.
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetInterlockStatus();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayGetKeyStatus(XRayControl* t)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return false;
        }
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetKeyStatus();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayGetDoorSwitchStatus(XRayControl* t)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return false;
        }
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetInterlockDoorSwitchStatus();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayGetSideSwitchStatus(XRayControl* t)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return false;
        }
        // Each switch query calls its own device getter; none of them combines switch states.
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetInterlockSideSwitchStatus();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayGetBackSwitchStatus(XRayControl* t)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return false;
        }
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetInterlockBackSwitchStatus();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayGetFilterWheelSwitchStatus(XRayControl* t)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return false;
        }
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetInterlockFilterWheelSwitchStatus();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayGetThermalSwitchStatus(XRayControl* t)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return false;
        }
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetInterlockThermalSwitchStatus();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool XRayGetIsArmed(XRayControl* t)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return false;
        }
        // Same false-when-not-connected rule as the switch queries above.
        return global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetIsArmedStatus();
    }

    internal unsafe static Status XRayGetEventMessage(XRayControl* t, char* msgBuffer, int* eventCode)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return XRayGetConnectionStatus(t);
        }
        // The message is written before the event code; a length of zero or less gives 1.
        int num = global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetEventMsg(msgBuffer);
        *eventCode = global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetEventCode();
        return (Status)(num <= 0 ? 1 : 0);
    }

    internal unsafe static Status XRayGetErrorMessage(XRayControl* t, char* errorBuffer, int* errorCode)
    {
        if ((int)XRayGetConnectionStatus(t) != 0)
        {
            return XRayGetConnectionStatus(t);
        }
        // Same rule with errorBuffer and errorCode.
        int num = global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetErrorMsg(errorBuffer);
        *errorCode = global::IVISDevices.XRayInterface.GetXRayInterfaceInstance().GetErrorCode();
        return (Status)(num <= 0 ? 1 : 0);
    }

    /// <summary>
    /// Copy and construct only return t; I/O state lives in the shared DAIOInterface instance.
    /// </summary>
    internal unsafe static IOControl* IOControlCopy(IOControl* t, IOControl* source) => t;

    internal unsafe static IOControl* IOControlConstruct(IOControl* t) => t;

    /// <summary>
    /// Does nothing, so the I/O board stays connected until IODisconnect.
    /// </summary>
    internal unsafe static void IOControlDestruct(IOControl* t)
    {
    }

    internal unsafe static Status IOConnect(IOControl* t)
    {
        Status result = (Status)1;
        global::IVISDevices.DAIOInterface.CreateOnlyInstance();
        // Same connect-or-reuse pattern as the other devices, here with the DAIOInterface
        // singleton.
        if (global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().Connect())
        {
            global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().Initialize(true);
            result = (Status)0;
        }
        else if (IOIsReady(t))
        {
            global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().Initialize(true);
            result = (Status)0;
        }
        return result;
    }

    /// <summary>
    /// 50 with no instance, otherwise 0 or 1 from Disconnect.
    /// </summary>
    internal unsafe static Status IODisconnect(IOControl* t)
    {
        if (global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance() == null)
        {
            return (Status)50;
        }
        return (Status)(global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().Disconnect() ? 0 : 1);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IOIsReady(IOControl* t)
    {
        // Presence, initialization and connection are checked in that order.
        if (global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance() == null)
        {
            return false;
        }
        if (!global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().IsInitialized())
        {
            return false;
        }
        return global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().IsConnected();
    }

    internal unsafe static Status IOGetConnectionStatus(IOControl* t)
    {
        // Same 0, 50 or 49 result as the other devices; every I/O command below gates on it.
        if (global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance() != null && global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().IsInitialized())
        {
            if (global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().IsConnected())
            {
                return (Status)0;
            }
            return (Status)50;
        }
        return (Status)49;
    }

    /// <summary>
    /// No null check before Initialize(true), so IOConnect must have created the instance.
    /// </summary>
    internal unsafe static void IOInitialize(IOControl* t)
    {
        global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().Initialize(true);
    }

    internal unsafe static Status IOSetPort(IOControl* t, uint PortNo, [MarshalAs(UnmanagedType.U1)] bool state)
    {
        if ((int)IOGetConnectionStatus(t) != 0)
        {
            return IOGetConnectionStatus(t);
        }
        // PortNo is unsigned and passed unchanged to SetIO along with the requested state.
        global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().SetIO(PortNo, state);
        return (Status)global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status IOGetPort(IOControl* t, uint PortNo, bool* state)
    {
        if ((int)IOGetConnectionStatus(t) != 0)
        {
            return IOGetConnectionStatus(t);
        }
        *state = global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetIO(PortNo);
        // *state is written from GetIO before the command status is read.
        return (Status)global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status IOEnablePowerStrip(IOControl* t, [MarshalAs(UnmanagedType.U1)] bool onOff)
    {
        if ((int)IOGetConnectionStatus(t) != 0)
        {
            return IOGetConnectionStatus(t);
        }
        // The bool is forwarded as is, and the result is the command status read afterwards.
        global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().EnablePowerStrip(onOff);
        return (Status)global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status IOEnableDoorLock(IOControl* t, [MarshalAs(UnmanagedType.U1)] bool onOff)
    {
        if ((int)IOGetConnectionStatus(t) != 0)
        {
            return IOGetConnectionStatus(t);
        }
        // Same write-then-read-status pattern as IOEnablePowerStrip.
        global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().EnableDoorLock(onOff);
        return (Status)global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status IOGetDoorStatus(IOControl* t, uint* openClosed)
    {
        if ((int)IOGetConnectionStatus(t) != 0)
        {
            return IOGetConnectionStatus(t);
        }
        // The door state comes from the I/O board whose connection was checked; closed gives 1.
        *openClosed = global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetDoorStatus() ? 1u : 0u;
        return (Status)global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status IOSetLedPower(IOControl* t, global::IOControl.eDac dac, float powerLevel, [MarshalAs(UnmanagedType.U1)] bool calibrated)
    {
        if ((int)IOGetConnectionStatus(t) != 0)
        {
            return IOGetConnectionStatus(t);
        }
        // The dac value is cast between IOControl.eDac and DAIOInterface.eDac by number, so both
        // enums must give matching members the same values.
        global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().SetLEDPower((global::IVISDevices.DAIOInterface.eDac)dac, powerLevel, calibrated);
        return (Status)global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status IOSetLedEnable(IOControl* t, global::IOControl.eLed led, [MarshalAs(UnmanagedType.U1)] bool onOff)
    {
        if ((int)IOGetConnectionStatus(t) != 0)
        {
            return IOGetConnectionStatus(t);
        }
        // The led value is converted by number in the same way, so IOControl.eLed and
        // DAIOInterface.eLed must line up.
        global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().SetLEDEnable((global::IVISDevices.DAIOInterface.eLed)led, onOff);
        return (Status)global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetCommandStatus();
    }

    internal unsafe static Status IOSetLedCalibration(IOControl* t, global::IOControl.eLed led, float slope, float offset)
    {
        if ((int)IOGetConnectionStatus(t) != 0)
        {
            return IOGetConnectionStatus(t);
        }
        // Returns 2 when connected without sending anything to the device; slope and offset are
        // ignored.
        return (Status)2;
    }

    internal unsafe static Status IOGetEventMessage(IOControl* t, char* msgBuffer, int* eventCode)
    {
        if ((int)IOGetConnectionStatus(t) != 0)
        {
            return IOGetConnectionStatus(t);
        }
        // The message is written before the event code; a length of zero or less gives 1.
        int num = global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetEventMsg(msgBuffer);
        *eventCode = global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetEventCode();
        return (Status)(num <= 0 ? 1 : 0);
    }

    internal unsafe static Status IOGetErrorMessage(IOControl* t, char* errorBuffer, int* errorCode)
    {
        if ((int)IOGetConnectionStatus(t) != 0)
        {
            return IOGetConnectionStatus(t);
        }
        // Same rule with errorBuffer and errorCode.
        int num = global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetErrorMsg(errorBuffer);
        *errorCode = global::IVISDevices.DAIOInterface.GetDAIOInterfaceInstance().GetErrorCode();
        return (Status)(num <= 0 ? 1 : 0);
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        // Carries both the original load failure and the exception raised while cleaning up after
        // it.
        throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    /// <summary>
    /// Always throws, so a call never returns to its caller.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new b.ModuleLoadException(errorMessage);
    }

    /// <summary>
    /// Keeps innerException as the inner exception of the new ModuleLoadException.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new b.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// InitializeUninitializer uses this to add DomainUnload to the module uninitializer's
    /// handlers.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // The unsigned comparison makes this true only for reason values 0 and 1; any other value,
        // including larger ones, counts as safe.
        if (__scrt_native_dllmain_reason <= 1u)
        {
            return false;
        }
        return true;
    }

    [SecuritySafeCritical]
    internal unsafe static int KeepAliveCallback(void* cookie)
    {
        // Returns 0 unconditionally; the cookie is never read.
        GC.KeepAlive(2147483647);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // True when HasPerProcess() holds and perProcessInitialized is not yet set, or when
        // HasNative() holds, nativeInitializedFromCctor is not set and the native startup state is
        // still 0.
        return (HasPerProcess() && !perProcessInitialized) || (HasNative() && !nativeInitializedFromCctor && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
    }

    /// <summary>
    /// Reads defaultDomainInitialized, which is a different field from domainInitialized.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetInitializedFlag()
    {
        return defaultDomainInitialized;
    }

    /// <summary>
    /// Each Reset function below sets one fixed-address field back to its starting value (0, false
    /// or NotStarted) and touches no other field.
    /// </summary>
    internal static void ResetDomainInitialized()
    {
        domainInitialized = 0;
    }

    internal static void ResetDomainUnloadHandled()
    {
        domainUnloadHandled = 0;
    }

    internal static void ResetNativeInitialized()
    {
        nativeInitialized = false;
    }

    internal static void ResetNativeProgress()
    {
        nativeProgress = b.Progress.NotStarted;
    }

    internal static void ResetVtablesProgress()
    {
        vtablesProgress = b.Progress.NotStarted;
    }

    internal static void ResetProcessProgress()
    {
        processProgress = b.Progress.NotStarted;
    }

    internal static void ResetAppDomainProgress()
    {
        appDomainProgress = b.Progress.NotStarted;
    }

    [SecuritySafeCritical]
    internal unsafe static void InitializeDefaultDomain(b.LanguageSupport* t)
    {
        // Set before DefaultDomainInitialize runs, so a failure inside DefaultDomainInitialize
        // reports this text.
        SetString((c*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        // Any exception from DefaultDomainInitialize passes up to LanguageSupportInitialize, which
        // reports the message set just above.
        DefaultDomainInitialize();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void InitializeUninitializer(b.LanguageSupport* t)
    {
        SetString((c*)t, "The C++ module failed to load during registration for the unload events.\n");
        // Set before registration, so a failure here reports the unload-event message.
        RegisterModuleUninitializer(DomainUnload);
    }

    [SecurityCritical]
    internal static void RunAppExitCallbacks()
    {
        // DomainUnload and Cleanup both call this, so the app-exit callbacks run once for each of
        // those calls.
        _app_exit_callback();
    }

    [SecurityCritical]
    internal unsafe static int ExitCallbackHandler(void* cookie)
    {
        // Resets perProcessInitialized and nativeInitializedFromCctor after the exit callbacks;
        // _cexit and the startup-state reset run only while nativeCrtInitialized is set, and
        // clearing nativeCrtInitialized stops a second run.
        _exit_callback();
        perProcessInitialized = false;
        if (nativeCrtInitialized)
        {
            _cexit();
            // The startup state goes back to uninitialized only here, under nativeCrtInitialized;
            // this is what NeedsInitialization checks.
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            nativeCrtInitialized = false;
        }
        nativeInitializedFromCctor = false;
        return 0;
    }

    [SecurityCritical]
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object sender, EventArgs e)
    {
        // The Exchange lets only the first unload event for an initialized domain act; later or
        // repeated events see 1 and do nothing.
        if (domainInitialized != 0 && Interlocked.Exchange(ref domainUnloadHandled, 1) == 0)
        {
            // The decrement happens before the exit callbacks; UninitializeDefaultDomain runs
            // afterwards and only if this was the last reference counted in domainCount.
            bool lastReference = Interlocked.Decrement(ref domainCount) == 0;
            // The app-exit callbacks run for the first handled unload event whether or not this
            // was the last reference.
            RunAppExitCallbacks();
            if (lastReference)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void Cleanup(b.LanguageSupport* t, Exception innerException)
    {
        try
        {
            // Only the caller that brings domainCount to zero runs UninitializeDefaultDomain; the
            // app-exit callbacks run on every call either way.
            bool lastReference = Interlocked.Decrement(ref domainCount) == 0;
            // Runs even when other domains still hold references; only the default-domain teardown
            // waits for the count to reach 0.
            RunAppExitCallbacks();
            if (lastReference)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception nestedException)
        {
            // A failure during cleanup is wrapped together with the original load failure so
            // neither exception is lost.
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            // This catch takes throws that are not System.Exception, so there is no nested
            // exception object to pass and null is used.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the message handle in t. GetString and SetString need it to exist, and
    /// LanguageSupportDestruct frees it.
    /// </summary>
    [SecurityCritical]
    internal unsafe static b.LanguageSupport* LanguageSupportConstruct(b.LanguageSupport* t)
    {
        AllocateHandle((c*)t);
        return t;
    }

    [SecurityCritical]
    internal unsafe static void LanguageSupportDestruct(b.LanguageSupport* t)
    {
        // Frees the handle and zeroes the slot, so the message is gone after this.
        FreeHandle((c*)t);
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal unsafe static void LanguageSupportInitialize(b.LanguageSupport* t)
    {
        bool flag = false;
        // Prepares the following try so that its handlers can run under constrained execution
        // rules.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // The default failure message; InitializeDefaultDomain and InitializeUninitializer
            // replace it before their own steps.
            SetString((c*)t, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The empty try exists only so the increment sits in a finally, which cannot be cut
            // off by a thread abort.
            try
            {
            }
            finally
            {
                // The increment sits in a finally of a constrained region, so it either runs fully
                // and sets flag or not at all; Cleanup then undoes exactly one increment only when
                // this one took place.
                Interlocked.Increment(ref domainCount);
                flag = true;
            }
            // Any exception from here on is caught below, and the message last written by
            // SetString (for example by InitializeDefaultDomain or InitializeUninitializer)
            // becomes the ModuleLoadException text.
            LanguageSupportInitializeCore(t);
        }
        catch (Exception ex)
        {
            // Cleanup runs only if domainCount was incremented, so a failure before the increment
            // does not decrement a count it never raised.
            if (flag)
            {
                Cleanup(t, ex);
            }
            // GetString still works here because only LanguageSupportDestruct frees the handle.
            ThrowModuleLoadException(GetString((c*)t), ex);
        }
        catch
        {
            if (flag)
            {
                Cleanup(t, null);
            }
            // Non-Exception throws get the same message, with no inner exception.
            ThrowModuleLoadException(GetString((c*)t), null);
        }
    }

    [SecuritySafeCritical]
    internal unsafe static string GetString(c* t)
    {
        // Reads the first 8 bytes of t as a GCHandle value; t must point at storage filled by
        // AllocateHandle and not yet freed by FreeHandle, or the cast to GCHandle fails.
        IntPtr intPtr = new IntPtr(*(long*)t);
        GCHandle gCHandle = (GCHandle)intPtr;
        // Returns null when no SetString has run since AllocateHandle.
        return (string)gCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static c* SetString(c* t, string value)
    {
        // Swaps the handle's target in place, so the handle value stored in t never changes; the
        // string here becomes the message ThrowModuleLoadException reports if a later step fails.
        IntPtr intPtr = new IntPtr(*(long*)t);
        GCHandle gCHandle = (GCHandle)intPtr;
        // Example: LanguageSupportInitialize sets the generic load message, then
        // InitializeDefaultDomain replaces it, so a failure there reports the default-appdomain
        // text.
        gCHandle.Target = value;
        return t;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeHandle(c* t)
    {
        // After Free the slot is zeroed, so a GetString or SetString on this t afterwards reads a
        // zero handle instead of a freed one.
        IntPtr intPtr = new IntPtr(*(long*)t);
        GCHandle gCHandle = (GCHandle)intPtr;
        // Free releases the handle, so the string it held can now be collected.
        gCHandle.Free();
        *(long*)t = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static c* AllocateHandle(c* t)
    {
        // Allocates a normal handle with no target; the string is attached later by SetString, so
        // GetString returns null until then.
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)t = intPtr.ToInt64();
        // The handle value is stored as a 64-bit integer in the first 8 bytes of t, which is the
        // layout GetString, SetString and FreeHandle read back.
        return t;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ValueType GetLockHandle()
    {
        // Returns a boxed GCHandle, or null when no lock handle is stored.
        if (lockHandle != null)
        {
            IntPtr value = new IntPtr(lockHandle);
            return (ValueType)GCHandle.FromIntPtr(value);
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void SetLockObject(object value)
    {
        // The stored handle is cleared before SetLockTarget stores the new lock object.
        lockHandle = null;
        // After this, GetLockHandle returns null until a new handle value is stored in lockHandle.
        SetLockTarget(value);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        // Readiness depends only on GetLockTarget returning a non-null object.
        return GetLockTarget() != null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void AddLockReference()
    {
        // The first reference creates the lock object and resets the count to 0, so after this
        // call the count is 1.
        if (!IsLockInitialized())
        {
            // A new plain object serves as the lock target, and the count restarts at 0 so stale
            // counts from an earlier lock are dropped.
            SetLockObject(new object());
            lockCount = 0;
        }
        // Example: the first call on an uninitialized lock gives a count of 1 and a second gives
        // 2; two RemoveLockReference calls then bring it to 0 and destroy the lock.
        lockCount++;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void RemoveLockReference()
    {
        // The count is a plain field, not interlocked; when it reaches exactly 0, DestructLock
        // runs. A call with no matching AddLockReference drives it below zero, and DestructLock is
        // not reached again.
        lockCount--;
        if (lockCount == 0)
        {
            // Only the exact drop to 0 runs DestructLock; a count that goes further below zero
            // does not run it again.
            DestructLock();
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static bool InitializeLock()
    {
        AddLockReference();
        // A reference is counted whether or not the result is true, so each call needs a matching
        // ReleaseLock.
        return IsLockInitialized();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLock()
    {
        // Removes one reference added by InitializeLock; the last release destroys the lock.
        RemoveLockReference();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        // Returns 0 and leaves the list untouched when the lock could not be set up.
        if (InitializeLock())
        {
            // 256 bytes holds 32 pointer-sized entries on a 64-bit process, which matches the size
            // of 32 stored next; begin and end start equal, meaning an empty list.
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            // The table pointer is kept encoded, so readers must call DecodePointer before using
            // it.
            __onexitbegin_m = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            // End starts equal to begin in encoded form, so comparing the two without decoding
            // still detects an empty table.
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32uL;
            // 1 reports that the table was created; the 0 above covers the case where the lock
            // could not be set up.
            result = 1;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        if (InitializeLock())
        {
            // Same 256-byte, 32-entry layout as _initatexit_m, stored in the app-domain fields.
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }
        // Unlike _initatexit_m, this reports 1 even when the lock was not set up and no list was
        // allocated.
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // typeof(b.ThisModule) ties the lookup to the module that defines that type, and
        // ResolveMethodPointer resolves its tokens against that module.
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = GetThisModuleHandle();
        // The pointer value is treated as a metadata method token of this module, not as an
        // address, and is resolved to the real entry point through the module handle.
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
        // GetFunctionPointer gives the method's native entry address. The cast keeps the declared
        // signature, so the method named by the token must match delegate*<void*>.
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
