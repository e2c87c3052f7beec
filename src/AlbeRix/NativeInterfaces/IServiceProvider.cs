/*
 * COM QueryService declaration, which returns an interface pointer by service and interface GUID.
 * Inside this namespace, it hides System.IServiceProvider.
 */
using System;
using System.Runtime.InteropServices;

namespace AlbeRix.NativeInterfaces
{
    [ComImport]
    [Guid("6d5140c1-7436-11ce-8034-00aa006009fa")]
    [ComVisible(false), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IServiceProvider
    {
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int QueryService([In] ref Guid guidService, [In] ref Guid riid, [Out] out IntPtr ppvObject);
    }
}
