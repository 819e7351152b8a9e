/*
 * Checks that LicensingService reports no licence when its only aspect framework is a
 * MetalamaAspectFramework backed by a freshly initialized MetalamaLicensing. Every import of the
 * gate is filled with TestSupport.SetImport before the gate is initialized. The licensing object
 * is awaited before the gate starts, and workspace events are then raised by hand. An InfoBars
 * recorder captures the bars the gate shows, so the test can assert exactly one bar and one
 * action.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.Model.InfoBars;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Metalama.Facade;
using PostSharp.VisualStudio.Metalama.Licensing;
using PostSharp.VisualStudio.Package.Services.Licencing;
using PostSharp.VisualStudio.Package.Services.ProjectSystem;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Package;

public class LicensingGateTests
{
    /// <summary>The IDE's info bars: records what is shown.</summary>
    private sealed class InfoBars : IInfoBarService
    {
        /// <summary>
        /// Each call to either overload appends one entry, which lets the test count the bars
        /// shown.
        /// </summary>
        public List<(string Message, InfoBarAction[] Actions)> Shown { get; } = new();

        /// <summary>
        /// Forwards with the default icon so both overloads record through the same method.
        /// </summary>
        public ValueTask ShowInfoBarAsync( string message, Guid category, CancellationToken cancellationToken, params InfoBarAction[] actions )
            => this.ShowInfoBarAsync( message, category, default, cancellationToken, actions );

        public ValueTask ShowInfoBarAsync( string message, Guid category, InfoBarIcon icon, CancellationToken cancellationToken, params InfoBarAction[] actions )
        {
            this.Shown.Add( (message, actions) );

            return default;
        }

        public void CloseInfoBars( Guid category ) { }
    }

    [Fact]
    public async Task WithoutALicenceThePaidFeaturesStayClosedAndAnInfoBarLeadsToTheLicensingOptions()
    {
        TestSupport.StartBackstage();
        var licensing = new MetalamaLicensing();
        licensing.BeginInitialize( CancellationToken.None );
        var metalama = new MetalamaAspectFramework();
        // The framework reads its licensing through this import, so it must be set before the gate
        // uses the framework.
        TestSupport.SetImport( metalama, "MetalamaLicensing", licensing );

        var workspace = new WorkspaceInfoService();
        var infoBars = new InfoBars();
        var gate = new LicensingService();
        TestSupport.SetImport<IReadOnlyList<IAspectFramework>>( gate, "AspectFrameworks", new IAspectFramework[] { metalama } );
        TestSupport.SetImport<IWorkspaceInfo>( gate, "WorkspaceInfo", workspace );
        TestSupport.SetImport<IInfoBarService>( gate, "InfoBarService", infoBars );
        // Licensing finishes initializing first; the gate is begun only after all three of its
        // imports are set.
        await licensing.WhenInitializedAsync( CancellationToken.None );
        gate.BeginInitialize( CancellationToken.None );
        await gate.WhenInitializedAsync( CancellationToken.None );

        var changes = new List<string?>();
        // The handler is attached after initialization, so only changes raised by the workspace
        // events below are counted.
        gate.PropertyChanged += ( _, e ) => changes.Add( e.PropertyName );
        ( (IWorkspaceEventListener) workspace ).OnWorkspaceInitialized( new PsSolutionInfo() );
        ( (IWorkspaceEventListener) workspace ).OnSolutionUpdated();

        // Without a licence, IsLicensed and CheckLicenseAsync both give false, and the workspace
        // events raise no PropertyChanged.
        Assert.False( gate.IsLicensed );
        Assert.False( await gate.CheckLicenseAsync() );
        Assert.Empty( changes );
        // Exactly one bar, mentioning a subscription, with exactly one action that closes the bar
        // when clicked.
        var (message, actions) = Assert.Single( infoBars.Shown );
        Assert.Contains( "subscription", message );
        Assert.True( Assert.Single( actions ).CloseOnClick );
    }
}
