// Stand-in for the C++/CLI compiler's runtime pieces (msvcrt's module startup and unload plumbing)
// that Module1.cs names but that the C++ compiler, not this project, would have supplied. It is
// compiled into the part assembly. No native host loads this module here, so the pieces only keep
// the state Module1's plumbing reads and writes.
using System;
using System.Runtime.InteropServices;

namespace b
{
    internal enum Progress
    {
        NotStarted = 0,
        Started = 1,
        Finished = 2
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct LanguageSupport
    {
        internal c c;
    }

    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message) { }
        public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
        }
    }

    internal class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        internal void AddHandler(EventHandler handler)
        {
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }
    }

    internal class ThisModule
    {
    }
}

/// <summary>A GC handle kept in 8 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct c
{
    internal long handle;
}

internal struct _EXCEPTION_POINTERS
{
}

internal enum __scrt_native_startup_state
{
    uninitialized = 0,
    initializing = 1,
    initialized = 2
}

internal partial class Module1
{
    internal static bool perProcessInitialized;
    internal static bool nativeInitializedFromCctor;
    internal static bool defaultDomainInitialized;
    internal static bool nativeCrtInitialized;
    internal static int domainCount;
    internal unsafe static delegate*<void>* __onexitbegin_m;
    internal unsafe static delegate*<void>* __onexitend_m;
    internal static ulong __exit_list_size;
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;
    private static object lockObject;

    internal static bool HasPerProcess() => AppDomain.CurrentDomain.IsDefaultAppDomain();

    internal static bool HasNative() => false;

    internal static void DefaultDomainInitialize()
    {
        perProcessInitialized = true;
    }

    internal static void UninitializeDefaultDomain()
    {
        defaultDomainInitialized = false;
    }

    internal unsafe static void LanguageSupportInitializeCore(b.LanguageSupport* t)
    {
        InitializeDefaultDomain(t);
        InitializeUninitializer(t);
        defaultDomainInitialized = true;
    }

    internal static void SetLockTarget(object value)
    {
        lockObject = value;
    }

    internal static object GetLockTarget() => lockObject;

    internal static void DestructLock()
    {
        lockObject = null;
    }

    /// <summary>
    /// Both exit callbacks have empty bodies here. In the C++/CLI runtime, these callbacks run the
    /// module's registered exit functions, the list between __onexitbegin_m and __onexitend_m.
    /// </summary>
    internal static void _app_exit_callback()
    {
    }

    internal static void _exit_callback()
    {
    }
}
