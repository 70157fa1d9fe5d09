using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1
{
    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe bool sa(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status);

    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe bool sc(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe CCC.da* vi(CCC.da* sink, CCC.OFlow* output);
}
