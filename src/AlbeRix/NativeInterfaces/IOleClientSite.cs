using System.Runtime.InteropServices;

namespace AlbeRix.NativeInterfaces
{
    /// <summary>
    /// The site of an embedded OLE object: the login browser asks its site for services (the security manager).
    /// </summary>
    [ComImport]
    [Guid("00000118-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleClientSite
    {
        void SaveObject();
        void GetMoniker(uint dwAssign, uint dwWhichMoniker, [MarshalAs(UnmanagedType.Interface)] out object ppmk);
        void GetContainer([MarshalAs(UnmanagedType.Interface)] out object ppContainer);
        void ShowObject();
        void OnShowWindow([MarshalAs(UnmanagedType.Bool)] bool fShow);
        void RequestNewObjectLayout();
    }

    /// <summary>
    /// An embedded OLE object; the methods after SetClientSite are not called and not declared.
    /// </summary>
    [ComImport]
    [Guid("00000112-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleObject
    {
        void SetClientSite(IOleClientSite pClientSite);
    }

    public static class NativeConstants
    {
        public const int S_OK = 0;
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int INET_E_DEFAULT_ACTION = unchecked((int)0x800C0011);
    }

    public static class Iid_Clsids
    {
        public static readonly System.Guid IID_IInternetSecurityManager = new System.Guid("79eac9ee-baf9-11ce-8c82-00aa004ba90b");
    }
}
