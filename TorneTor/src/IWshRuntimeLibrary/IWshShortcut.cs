/*
 * Declares a managed view of the Windows Script Host shortcut COM object, so code can read and
 * change a shortcut's description, icon, target and working directory, then write it out. No
 * accessor or method has a managed body. The runtime's COM interop forwards each call to the
 * underlying object and converts strings to and from BSTRs. Setters only change the object in
 * memory, so Save must come after all properties are set for the changes to reach the shortcut
 * file.
 */
namespace IWshRuntimeLibrary
{
    /// <summary>
    /// TypeIdentifier and Guid tie this interface to the COM interface's identity, so the runtime
    /// treats it as equivalent to any other declaration with the same identity. ComImport marks it
    /// as implemented by a COM object rather than in managed code.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("{f935dc23-1cf0-11d0-adb9-00c04fd58a0b}", "IWshRuntimeLibrary.IWshShortcut")]
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Reflection.DefaultMember("FullName")]
    [global::System.Runtime.InteropServices.Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IWshShortcut
    {
        /// <summary>
        /// DispId 0 is the COM default value member, and the interface's DefaultMember attribute
        /// points at the same property; FullName has only a getter, so callers cannot change it
        /// here.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(0)]
        string FullName
        {
            // The result arrives as a BSTR, a length-prefixed COM string that the runtime converts
            // to a managed string. InternalCall with the Runtime code type means the runtime
            // supplies the call into the COM object.
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
            [global::System.Runtime.InteropServices.DispId(0)]
            get;
        }

        /// <summary>
        /// Late-bound IDispatch callers find each member by its DispId, which is why every accessor
        /// repeats its property's id.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1001)]
        string Description
        {
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
            [global::System.Runtime.InteropServices.DispId(1001)]
            get;
            // The In attribute marshals the new value one way only, from caller to COM object, as
            // a BSTR.
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
            [global::System.Runtime.InteropServices.DispId(1001)]
            [param: global::System.Runtime.InteropServices.In]
            [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        [global::System.Runtime.InteropServices.DispId(1003)]
        string IconLocation
        {
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
            [global::System.Runtime.InteropServices.DispId(1003)]
            get;
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
            [global::System.Runtime.InteropServices.DispId(1003)]
            [param: global::System.Runtime.InteropServices.In]
            [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// TargetPath is what the shortcut opens; a new value only reaches disk once Save is
        /// called.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1005)]
        string TargetPath
        {
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
            [global::System.Runtime.InteropServices.DispId(1005)]
            get;
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
            [global::System.Runtime.InteropServices.DispId(1005)]
            [param: global::System.Runtime.InteropServices.In]
            [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// WorkingDirectory is the directory the launched target starts in.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1007)]
        string WorkingDirectory
        {
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
            [global::System.Runtime.InteropServices.DispId(1007)]
            get;
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
            [global::System.Runtime.InteropServices.DispId(1007)]
            [param: global::System.Runtime.InteropServices.In]
            [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Save writes the current property values to the shortcut file at FullName; without it,
        /// setter changes are lost when the object is released.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(2001)]
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
        void Save();
    }
}
