/*
 * COM declaration of the URL security manager, which is used to map URLs to zones and to ask
 * whether an action is allowed for a URL. With InterfaceIsIUnknown, the methods must stay in the
 * native vtable order, so they cannot be reordered or removed.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace AlbeRix.NativeInterfaces
{
    /// <summary>
    /// IInternetSecurityManager interface.
    /// </summary>
    [ComImport,
    Guid("79eac9ee-baf9-11ce-8c82-00aa004ba90b"),
    ComVisible(true),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInternetSecurityManager
    {
        /// <summary>
        /// PreserveSig makes each method return the raw HRESULT rather than throwing, so callers
        /// must check for negative failure codes themselves.
        /// </summary>
        [PreserveSig()]
        [return: MarshalAs(UnmanagedType.I4)]
        int SetSecuritySite([In] IntPtr pSite);

        [PreserveSig()]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetSecuritySite([Out] out IntPtr pSite);

        /// <summary>
        /// The URL is marshalled as a UTF-16 string, and the zone number comes back through
        /// pdwZone.
        /// </summary>
        [PreserveSig()]
        [return: MarshalAs(UnmanagedType.I4)]
        int MapUrlToZone([In, MarshalAs(UnmanagedType.LPWStr)] string pwszUrl,
                        out uint pdwZone, [In] uint dwFlags);

        /// <summary>
        /// The caller supplies a buffer in pbSecurityId and its size in pcbSecurityId, and the size
        /// is passed back through the same ref.
        /// </summary>
        [PreserveSig()]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetSecurityId([In, MarshalAs(UnmanagedType.LPWStr)] string pwszUrl,
                        [Out] IntPtr pbSecurityId, [In, Out] ref uint pcbSecurityId,
                        [In] ref uint dwReserved);

        [PreserveSig()]
        [return: MarshalAs(UnmanagedType.I4)]
        int ProcessUrlAction([In, MarshalAs(UnmanagedType.LPWStr)] string pwszUrl,
         uint dwAction, IntPtr pPolicy, uint cbPolicy,
         IntPtr pContext, uint cbContext,
         uint dwFlags,
         uint dwReserved);

        [PreserveSig()]
        [return: MarshalAs(UnmanagedType.I4)]
        int QueryCustomPolicy([In, MarshalAs(UnmanagedType.LPWStr)] string pwszUrl,
                             ref Guid guidKey, out IntPtr ppPolicy, out uint pcbPolicy,
                             IntPtr pContext, uint cbContext, uint dwReserved);

        [PreserveSig()]
        [return: MarshalAs(UnmanagedType.I4)]
        int SetZoneMapping(uint dwZone, [In, MarshalAs(UnmanagedType.LPWStr)] string lpszPattern, uint dwFlags);

        /// <summary>
        /// The mappings come back as a COM string enumerator.
        /// </summary>
        [PreserveSig()]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetZoneMappings([In] uint dwZone, out IEnumString ppenumString, [In] uint dwFlags);
    }
}
