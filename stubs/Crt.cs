// Stand-in for the Windows C runtime that the original program linked: its types, the start-up
// state fields that Module1 names, and the CRT start-up that calls Module1.main. The module
// start-up functions are declared extern like Module1's own, since the program never runs
// them.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct _iobuf { internal IntPtr handle; }

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID { }

[StructLayout(LayoutKind.Sequential)]
internal struct _EXCEPTION_POINTERS { internal IntPtr ExceptionRecord; internal IntPtr ContextRecord; }

internal enum __enative_startup_state { __uninitialized, __initializing, __initialized }

internal partial class Module1
{
    internal static bool defaultDomainInitializedPerProcess;
    internal static bool moduleReady;
    internal static bool defaultDomainInitializedNative;
    internal static int domainCount;
    internal static bool defaultDomainInitializedNativeFromCctor;
    internal static uint __exit_list_size;
    internal static unsafe delegate*<void>* __onexitbegin_m;
    internal static unsafe delegate*<void>* __onexitend_m;
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;

    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern bool DefaultDomainHasPerProcess();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern bool DefaultDomainHasNative();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void InitializeDefaultDomain();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void LanguageSupportInitializeCore(CrtImplementationDetails.LanguageSupport* support);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void UninitializeDefaultDomain();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void _lock_Set(object value);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern object _lock_Get();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void _lock_Destruct();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void _exit_callback();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void _app_exit_callback();
}

internal static class CrtStartup
{
    [STAThread]
    static int Main(string[] args)
    {
        // Calls main directly. The real CRT start-up first initializes the C runtime and then
        // passes main's result to exit.
        return Module1.main(args);
    }
}
