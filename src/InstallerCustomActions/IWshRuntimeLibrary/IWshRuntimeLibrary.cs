/*
 * Declares a COM interop view of the Windows Script Host shortcut object that lists only the
 * members the installer uses: full name, arguments, description, target path and Save. The gap
 * methods hold the vtable positions of the members left out, so each declared member still maps to
 * its right slot. Callers get an instance by casting the object returned by a shell's
 * CreateShortcut.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace IWshRuntimeLibrary
{
    /// <summary>interface IWshShortcut</summary>
    /// <guid>f935dc23-1cf0-11d0-adb9-00c04fd58a0b</guid>
    [ComImport]
    [DefaultMember("FullName")]
    [TypeIdentifier]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IWshShortcut
    {
        /// <summary>
        /// DispId 0 makes FullName the default member; it has only a getter, so it is read-only
        /// here and gives the full path of the shortcut file.
        /// </summary>
        [DispId(0)]
        string FullName
        {
            // Each accessor crosses strings as BSTRs, and InternalCall leaves the body to the
            // runtime, which routes the call to the COM object.
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        [DispId(1000)]
        string Arguments
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1000)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1000)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        [DispId(1001)]
        string Description
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1001)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1001)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        /// <summary>
        /// Calls go through the interface's slots in order, so each left-out member keeps its
        /// slot: Hotkey and IconLocation (get and set) and RelativePath (set).
        /// </summary>
        void _VtblGap1_5();

        /// <summary>
        /// TargetPath comes right after the first gap, so reordering it or the gap would send calls
        /// to the wrong slot.
        /// </summary>
        [DispId(1005)]
        string TargetPath
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        /// <summary>
        /// The slots of WindowStyle and WorkingDirectory (get and set) and Load.
        /// </summary>
        void _VtblGap2_5();

        /// <summary>
        /// Save writes the shortcut to the path given at creation; property values set before it
        /// are not on disk until it runs.
        /// </summary>
        [DispId(2001)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Save();
    }
}
