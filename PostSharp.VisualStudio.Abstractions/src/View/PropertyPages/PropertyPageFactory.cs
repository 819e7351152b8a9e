/*
 * Exposes a property page type to COM by registering this object as the class factory for that
 * type's GUID, so each COM request for the class yields a new page instance. RegisterPropertyPage
 * builds the factory and registers it through CoRegisterClassObject, keeping the returned cookie.
 * CreateInstance serves requests while the registration lasts, and Dispose revokes the
 * registration with that cookie.
 */
#pragma warning disable

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using Microsoft.VisualStudio.OLE.Interop;

namespace PostSharp.VisualStudio.Abstractions.View.PropertyPages;

[ThreadAffine]
public class PropertyPageFactory : IDisposable, IClassFactory
{
    private uint _cookie;

    [Reference]
    private readonly Type _propertyPageType;

    [DllImport( "ole32.dll" )]
    private static extern int CoRegisterClassObject(
        ref Guid clsid,
        [MarshalAs( UnmanagedType.Interface )] IClassFactory classFactory,
        uint context,
        uint flags,
        out uint cookie );

    [DllImport( "ole32.dll" )]
    private static extern int CoRevokeClassObject( uint cookie );

    protected PropertyPageFactory( Type propertyPageType )
    {
        this._propertyPageType = propertyPageType;
    }

    public static PropertyPageFactory RegisterPropertyPage( Type propertyPageType )
    {
        PropertyPageFactory factory = new( propertyPageType );
        factory.Register();

        return factory;
    }

    private void Register()
    {
        var guid = this._propertyPageType.GUID;

        TraceUtility.TraceInformation( "Registering property page {0}.", guid );

        int hr;

        hr = PropertyPageFactory.CoRegisterClassObject(
            ref guid,
            this,
            1,
            1,
            out var cookieUint );

        // Dispose revokes with this cookie and treats zero as not registered.
        this._cookie = cookieUint;

        if ( hr != 0 )
        {
            // hr is formatted in hexadecimal, the usual form for HRESULT codes.
            throw new Win32Exception( $"Cannot register the property page: hr={hr:x}." );
        }
    }

    private static readonly Guid _iiUnknown = new( 0x00000000, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 );

    int IClassFactory.CreateInstance( IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject )
    {
        int returnValue;

        // Requests for interfaces other than IUnknown and IPropertyPage fail with E_NOINTERFACE
        // and a null pointer.
        if ( riid != _iiUnknown && riid != typeof(IPropertyPage).GUID )
        {
            ppvObject = IntPtr.Zero;
            returnValue = VSConstants.E_NOINTERFACE;

            return returnValue;
        }

        // The page type needs a parameterless constructor, and every call creates a separate page
        // instance.
        var instance = Activator.CreateInstance( this._propertyPageType )!;
        ppvObject = Marshal.GetComInterfaceForObject( instance, typeof(IPropertyPage) );
        returnValue = VSConstants.S_OK;

        return returnValue;
    }

    /// <summary>
    /// Always reports success without counting locks.
    /// </summary>
    int IClassFactory.LockServer( bool fLock ) => VSConstants.S_OK;

    public void Dispose()
    {
        if ( this._cookie != 0 )
        {
            CoRevokeClassObject( this._cookie );
            // Zeroing the cookie makes repeated Dispose calls no-ops.
            this._cookie = 0;
        }
    }
}
