namespace IWshRuntimeLibrary
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A COM import of the Windows Script Host shell (IWshShell3), with only CreateShortcut declared;
    /// the gap keeps its vtable slot after the four members before it.
    /// </summary>
    [Guid("41904400-BE18-11D3-A28B-00104BD35090"), CoClass(typeof(WshShellClass)), ComImport]
    public interface WshShell
    {
        void _VtblGap1_4();

        [return: MarshalAs(UnmanagedType.IDispatch)]
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3ea)]
        object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

    /// <summary>
    /// The WshShell coclass that `new WshShell()` creates.
    /// </summary>
    [Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"), ClassInterface(ClassInterfaceType.None), ComImport]
    public class WshShellClass
    {
    }
}
