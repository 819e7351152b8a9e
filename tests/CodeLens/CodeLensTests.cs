/*
 * Exercises the CodeLens path from the provider's data point to the package-side callback.
 * CallbackService plays the IDE's callback channel by calling a named method on a CodeLensCallback
 * through reflection. That callback is wired by hand to a started VsxProjectsNotificationHub. One
 * test forwards compilation-changed events through the hub and counts invalidations. The other
 * adds an unlicensed LicensingService and checks the data point's summary and details.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Metalama.Framework.DesignTime.Rpc.Notifications;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.CodeLens;
using PostSharp.VisualStudio.Package.CodeLens;
using Xunit;

namespace PostSharp.VisualStudio.Tests.CodeLens;

public class CodeLensTests
{
    /// <summary>The IDE's side of the CodeLens callbacks: calls the listener's method by its name.</summary>
    private sealed class CallbackService : ICodeLensCallbackService
    {
        /// <summary>
        /// The object whose public methods serve the calls; in these tests, a CodeLensCallback.
        /// </summary>
        private readonly object _listener;

        public CallbackService( object listener ) => this._listener = listener;

        /// <summary>
        /// The provider or data point and the token are ignored; only the method name and arguments
        /// choose the call.
        /// </summary>
        public Task<TResult> InvokeAsync<TResult>( IAsyncCodeLensDataPointProvider provider, string methodName, IReadOnlyList<object>? args = null, CancellationToken cancellationToken = default )
            => this.InvokeCoreAsync<TResult>( methodName, args );

        public Task<TResult> InvokeAsync<TResult>( IAsyncCodeLensDataPoint dataPoint, string methodName, IReadOnlyList<object>? args = null, CancellationToken cancellationToken = default )
            => this.InvokeCoreAsync<TResult>( methodName, args );

        /// <summary>
        /// Untyped invocations and raw JSON-RPC access throw NotSupportedException; only
        /// InvokeAsync&lt;TResult&gt; reaches the listener.
        /// </summary>
        public Task InvokeAsync( IAsyncCodeLensDataPointProvider provider, string methodName, IReadOnlyList<object>? args = null, CancellationToken cancellationToken = default )
            => throw new NotSupportedException();

        public Task InvokeAsync( IAsyncCodeLensDataPoint dataPoint, string methodName, IReadOnlyList<object>? args = null, CancellationToken cancellationToken = default )
            => throw new NotSupportedException();

        public StreamJsonRpc.JsonRpc GetCallbackJsonRpc( IAsyncCodeLensDataPointProvider provider ) => throw new NotSupportedException();

        public StreamJsonRpc.JsonRpc GetCallbackJsonRpc( IAsyncCodeLensDataPoint dataPoint ) => throw new NotSupportedException();

        private Task<TResult> InvokeCoreAsync<TResult>( string methodName, IReadOnlyList<object>? args )
        {
            // GetMethod by bare name finds only public methods. It throws AmbiguousMatchException
            // if the listener overloads the name.
            var method = this._listener.GetType().GetMethod( methodName )!;
            // CancellationToken.None is appended after the given arguments, so each listener
            // method must end with a CancellationToken parameter. A null args list yields a call
            // with the token alone.
            var arguments = new List<object?>( args ?? Array.Empty<object>() ) { CancellationToken.None };

            // The return value is cast straight to Task<TResult>; a method returning another task
            // type fails with InvalidCastException.
            return (Task<TResult>) method.Invoke( this._listener, arguments.ToArray() )!;
        }
    }

    [Fact]
    public async Task ACompilationOfTheFileInvalidatesItsCodeLensThroughTheProjectHub()
    {
        TestSupport.StartBackstage();

        var hub = new VsxProjectsNotificationHub();
        // The workspace import is filled by hand, in place of the DI container, before the hub
        // starts.
        TestSupport.SetImport<IWorkspaceInfo>( hub, "WorkspaceInfo", new TestSupport.TestWorkspaceInfo() );
        hub.Start();

        var callback = new CodeLensCallback();
        TestSupport.SetImport( callback, "Hub", hub );
        // The Lazy defers creating the callback service until the provider first asks for it;
        // every call then lands on callback.
        var provider = new CodeLensProvider( new Lazy<ICodeLensCallbackService>( () => new CallbackService( callback ) ) );

        var projectGuid = Guid.NewGuid();
        var descriptor = new CodeLensDescriptor { FilePath = @"C:\src\Cache.cs" };
        // The project id goes in as a string under the RoslynProjectIdGuid key, and no applicable
        // span is given.
        var context = new CodeLensDescriptorContext( null, new Dictionary<object, object> { ["RoslynProjectIdGuid"] = projectGuid.ToString() } );

        var dataPoint = await provider.CreateDataPointAsync( descriptor, context, CancellationToken.None );
        // The asserts after each awaited ForwardEventAsync rely on the InvalidatedAsync raising
        // having finished by then. The handler completes synchronously.
        var invalidated = 0;
        dataPoint.InvalidatedAsync += ( _, _ ) =>
        {
            invalidated++;
            return Task.CompletedTask;
        };

        // A change listing only Other.cs leaves the Cache.cs data point alone, so the count stays
        // 0.
        await hub.EventHub.ForwardEventAsync( new CompilationResultChangedEventData( null, true, ImmutableArray.Create( @"C:\src\Other.cs" ) ) );
        Assert.Equal( 0, invalidated );

        // Listing Cache.cs, the descriptor's file, raises the event once: 0 becomes 1.
        await hub.EventHub.ForwardEventAsync( new CompilationResultChangedEventData( null, true, ImmutableArray.Create( @"C:\src\Cache.cs" ) ) );
        Assert.Equal( 1, invalidated );

        // With the flag false and no paths, the event still reaches the data point and takes the
        // count from 1 to 2. This form therefore invalidates data points without naming their
        // files.
        await hub.EventHub.ForwardEventAsync( new CompilationResultChangedEventData( null, false, ImmutableArray<string>.Empty ) );
        Assert.Equal( 2, invalidated );

        hub.Dispose();
    }

    [Fact]
    public async Task WithoutALicenceTheDataPointShowsADashAndNoDetails()
    {
        TestSupport.StartBackstage();
        var licensing = new PostSharp.VisualStudio.Package.Services.Licencing.LicensingService();
        TestSupport.SetImport<IReadOnlyList<PostSharp.VisualStudio.Abstractions.Services.AspectFramework.IAspectFramework>>(
            licensing, "AspectFrameworks", Array.Empty<PostSharp.VisualStudio.Abstractions.Services.AspectFramework.IAspectFramework>() );
        TestSupport.SetImport<IWorkspaceInfo>( licensing, "WorkspaceInfo", new TestSupport.TestWorkspaceInfo() );
        // Initialization starts without await; its only imports are an empty aspect framework list
        // and a test workspace.
        licensing.BeginInitialize( CancellationToken.None );

        var hub = new VsxProjectsNotificationHub();
        TestSupport.SetImport<IWorkspaceInfo>( hub, "WorkspaceInfo", new TestSupport.TestWorkspaceInfo() );
        hub.Start();
        var callback = new CodeLensCallback();
        TestSupport.SetImport( callback, "Hub", hub );
        // The callback gets both the hub and the licensing service by hand, in place of the DI
        // container.
        TestSupport.SetImport<ILicensingService>( callback, "LicensingService", licensing );
        var provider = new CodeLensProvider( new Lazy<ICodeLensCallbackService>( () => new CallbackService( callback ) ) );
        // Unlike the invalidation test, this context carries a one-character span starting at 0.
        var context = new CodeLensDescriptorContext( new Microsoft.VisualStudio.Text.Span( 0, 1 ), new Dictionary<object, object> { ["RoslynProjectIdGuid"] = Guid.NewGuid().ToString() } );
        var dataPoint = await provider.CreateDataPointAsync( new CodeLensDescriptor { FilePath = @"C:\src\Cache.cs" }, context, CancellationToken.None );

        var summary = await dataPoint.GetDataAsync( context, CancellationToken.None );
        // Without a licence the summary text is a single dash and the tooltip is null.
        Assert.Equal( ("-", null), (summary.Description, summary.TooltipText) );
        // The details request yields an empty entry list rather than failing.
        Assert.Empty( ( await dataPoint.GetDetailsAsync( context, CancellationToken.None ) ).Entries );

        hub.Dispose();
    }
}
