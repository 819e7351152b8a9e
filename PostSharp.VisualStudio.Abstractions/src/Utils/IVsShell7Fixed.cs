using System;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    /// <summary>
    /// The IDE shell's package-loading interface, declared with an untyped task result so the call does
    /// not need the IDE's task type.
    /// </summary>
    [ComImport]
    [Guid( "912079dd-342a-4a53-ab7f-752553679a47" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    public interface IVsShell7Fixed
    {
        [return: MarshalAs( UnmanagedType.IUnknown )]
        object LoadPackageAsync( ref Guid guidPackage );
    }
}
