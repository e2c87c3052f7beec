/*
 * COM declaration of the Authenticate callback, which passes a window handle and username and
 * password pointers by reference and returns an HRESULT.
 */
using System;
using System.Runtime.InteropServices;

namespace AlbeRix.NativeInterfaces
{
    [ComImport]
    [ComVisible(false)]
    [Guid("79EAC9D0-BAF9-11CE-8C82-00AA004BA90B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAuthenticate
    {
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int Authenticate(ref IntPtr phwnd, ref IntPtr pszUsername, ref IntPtr pszPassword);
    }
}
