/*
 * Implements the COM property-page contract for a Visual Studio project page by placing a
 * PropertyPane control inside the window the host supplies. SetObjects builds a property storage
 * asynchronously and loads the pane from it, and Apply writes the pane back to that storage. Edits
 * in the pane raise PropertiesChanged, which marks the page dirty and tells the page site. The
 * _initializing flag stops loads and saves from marking the page dirty. A new SetObjects call
 * cancels a storage creation that is still pending.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Abstractions;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CancellationToken = System.Threading.CancellationToken;
using CancellationTokenSource = System.Threading.CancellationTokenSource;

namespace PostSharp.VisualStudio.Abstractions.View.PropertyPages;

#pragma warning disable VSTHRD010

[Aggregatable]
[ThreadAffine]
public class ProjectPropertyPage : IPropertyPage
{
    /// <summary>
    /// True while the pane is loading or saving, so that change events raised during those steps do
    /// not mark the page dirty.
    /// </summary>
    private bool _initializing;
    private bool _isDirty;
    private readonly PropertyPane _pane;
    private IPropertyPageSite? _site;
    /// <summary>
    /// Set each time SetObjectsAsync starts creating a storage, so that the next SetObjects call
    /// can cancel that creation.
    /// </summary>
    private CancellationTokenSource? _propertyStorageFactoryCancellation;

#pragma warning disable VSSDK005
    private IPropertyStorage? _propertyStorage;

    private void OnPanePropertiesChanged( object? sender, EventArgs e )
    {
        this.SetDirty( true );
    }

    void IPropertyPage.Activate( IntPtr hWndParent, RECT[] pRect, int bModal )
    {
        SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage( nameof(ProjectPropertyPage) );

        // SetParent returns zero on failure; making the host window the parent embeds the pane in
        // the property dialog.
        if ( this._pane != null && Win32Methods.SetParent( this._pane.Handle, hWndParent ) == IntPtr.Zero )
        {
            TraceUtility.TraceError( "Cannot set the parent window of the PostSharp control." );
        }
    }

    void IPropertyPage.Deactivate()
    {
        // The pane field is readonly, so the disposed pane is never replaced.
        this._pane.Dispose();
    }

    void IPropertyPage.GetPageInfo( PROPPAGEINFO[] pPageInfo )
    {
        if ( pPageInfo != null && pPageInfo.Length > 0 )
        {
            // cb must hold the marshalled size of the struct.
            pPageInfo[0].cb = (uint) Marshal.SizeOf( typeof(PROPPAGEINFO) );

            if ( this._pane != null )
            {
                pPageInfo[0].dwHelpContext = (uint) this._pane.HelpContext;
                pPageInfo[0].pszHelpFile = this._pane.HelpFile!;
                pPageInfo[0].pszDocString = null!;
                pPageInfo[0].pszTitle = this._pane.Title!;
                pPageInfo[0].SIZE.cx = 0;
                pPageInfo[0].SIZE.cy = 0;
            }
            else
            {
                pPageInfo[0].dwHelpContext = 0;
                pPageInfo[0].pszHelpFile = null!;
                pPageInfo[0].pszDocString = null!;
                pPageInfo[0].pszTitle = "<Unknown>";
                pPageInfo[0].SIZE.cx = 0;
                pPageInfo[0].SIZE.cy = 0;
            }
        }
    }

    void IPropertyPage.Help( string pszHelpDir )
    {
    }

    int IPropertyPage.IsPageDirty()
    {
        // Uses HRESULT values: S_OK (0) means dirty and S_FALSE (1) means clean, so the flag is
        // inverted.
        return !this._isDirty ? 1 : 0;
    }

    void IPropertyPage.Move( RECT[] pRect )
    {
        if ( this._pane != null && pRect != null && pRect.Length > 0 )
        {
            var rect = pRect[0];

            this._pane.Location = new Point( rect.left, rect.top );
            // Width and height come from the edges; for example, left 10 and right 310 give a
            // width of 300.
            this._pane.Size = new Size( rect.right - rect.left, rect.bottom - rect.top );
        }
    }

    void IPropertyPage.SetPageSite( IPropertyPageSite? pPageSite )
    {
        this._site = pPageSite;
    }

    void IPropertyPage.Show( uint nCmdShow )
    {
        if ( this._pane != null )
        {
            // Zero is SW_HIDE, and any other show command makes the pane visible.
            if ( nCmdShow != 0 )
            {
                this._pane.Show();
            }
            else
            {
                this._pane.Hide();
            }
        }
    }

    int IPropertyPage.TranslateAccelerator( MSG[] pMsg )
    {
        // Returns 0 when no site has been set.
        return this._site == null ? 0 : this._site.TranslateAccelerator( pMsg );
    }

    int IPropertyPage.Apply()
    {
        if ( this._isDirty )
        {
            if ( this._pane != null )
            {
                // Saving may raise PropertiesChanged, and this flag keeps those events from
                // marking the page dirty again.
                this._initializing = true;

#pragma warning disable VSSDK007
                // Run blocks until the asynchronous save finishes, because Apply must return its
                // result synchronously.
                ThreadHelper.JoinableTaskFactory.Run( () => this._pane.SavePropertiesAsync( this._propertyStorage ).AsTask() );
#pragma warning restore VSSDK007

                this._initializing = false;

                // Clearing the flag sends PROPPAGESTATUS_CLEAN to the site.
                this.SetDirty( false );
            }
        }

        // Returns 0 whether or not anything was saved.
        return 0;
    }

    void IPropertyPage.SetObjects( uint cObjects, object[]? ppunk )
    {
        // Cancelling the previous source makes an earlier SetObjectsAsync return from its catch
        // block instead of loading objects that are no longer selected.
        this._propertyStorageFactoryCancellation?.Cancel();
        this._propertyStorageFactoryCancellation = null;

        // Not awaited: control returns to the host at the first await, and the pane is loaded
        // later.
        this.SetObjectsAsync( cObjects, ppunk );
    }

#pragma warning restore VSSDK005

    private async ValueTask SetObjectsAsync( uint cObjects, object[]? ppunk )
    {
        // Zero objects or a null array changes nothing and keeps the previous storage.
        if ( cObjects != 0 && ppunk != null )
        {
            // Guards the int cast that follows.
            if ( cObjects > int.MaxValue )
            {
                throw new AssertionFailedException( "Number of property page configurations is out of range of int type." );
            }

            this._propertyStorageFactoryCancellation = new CancellationTokenSource();

#pragma warning disable VSSDK005
            try
            {
                this._propertyStorage = await PropertyStorage.CreateAsync( (int) cObjects, ppunk, this._propertyStorageFactoryCancellation.Token );
            }
            catch ( OperationCanceledException )
            {
                return;
            }

            // A null storage leaves the pane as it was and leaves the dirty state unchanged.
            if ( this._propertyStorage != null )
            {
                this._initializing = true;
                await this._pane.LoadPropertiesAsync( this._propertyStorage );
                this._initializing = false;

                this.SetDirty( false );
            }
#pragma warning restore VSSDK005
        }
    }

    private void SetDirty( bool dirty )
    {
        // Skips notifications that would not change the state, as well as changes made while
        // loading or saving.
        if ( dirty == this._isDirty || this._initializing )
        {
            return;
        }

        this._isDirty = dirty;
        this._site?.OnStatusChange( (uint) (dirty ? PROPPAGESTATUS.PROPPAGESTATUS_DIRTY : PROPPAGESTATUS.PROPPAGESTATUS_CLEAN) );
    }

    protected ProjectPropertyPage( PropertyPane pane )
    {
        this._pane = pane;

        // Pane edits reach SetDirty through this subscription.
        this._pane.PropertiesChanged += this.OnPanePropertiesChanged;
    }
}
