/*
 * Supplies CodeLens data points for C# and Visual Basic code by forwarding each request to Visual
 * Studio's callback service rather than computing anything itself. CreateDataPointAsync reads the
 * Roslyn project id from the descriptor context, builds a DataPoint, and registers that point's
 * Invalidate method with the notification listener under the project and file. Later notifications
 * can then make CodeLens re-query the data. DataPoint answers summary and detail requests by
 * invoking named remote methods, and Dispose unregisters the same project, file and callback.
 * Exceptions on these paths go to CodeLensExceptionHandler and are replaced by placeholder
 * results, so CodeLens keeps rendering.
 */
using Metalama.Backstage.Diagnostics;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.CodeLens;

[Export( typeof(IAsyncCodeLensDataPointProvider) )]
[Name( "Metalama and PostSharp" )]
[ContentType( "CSharp" )]
[ContentType( "Basic" )]
public class CodeLensProvider : IAsyncCodeLensDataPointProvider
{
    /// <summary>
    /// Shared by every data point this provider creates; registrations are keyed by project GUID
    /// and file path.
    /// </summary>
    private readonly NotificationListener _notificationListener;
    private readonly ILogger _logger;

    [ImportingConstructor]
    public CodeLensProvider( Lazy<ICodeLensCallbackService> callbackService )
    {
        this.CallbackService = callbackService;
        this._notificationListener = new NotificationListener( this );
        // Reading ServiceProvider runs CodeLensServiceInitializer's static constructor, so
        // building the provider is what initializes the backstage services.
        this._logger = CodeLensServiceInitializer.ServiceProvider.GetLoggerFactory().GetLogger( "CodeLensProvider" );
    }

    public Lazy<ICodeLensCallbackService> CallbackService { get; }

    /// <summary>
    /// Accepts every descriptor offered for the exported content types.
    /// </summary>
    public Task<bool> CanCreateDataPointAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken token )
        => Task.FromResult( true );

    public async Task<IAsyncCodeLensDataPoint> CreateDataPointAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken token )
    {
        try
        {
            // If the property is absent or is not a valid GUID string, the exception falls to the
            // catch below and an ErrorDataPoint is returned instead.
            var projectGuid = Guid.Parse( (string) descriptorContext.Properties["RoslynProjectIdGuid"] );
            var dataPoint = new DataPoint( this, descriptor, projectGuid );
            // Dispose later passes the same method group; delegates built from the same target and
            // method compare equal, so unregistration matches this registration.
            await this._notificationListener.RegisterClientAsync( projectGuid, descriptor.FilePath, dataPoint.Invalidate );

            return dataPoint;
        }
        catch (Exception ex)
        {
            CodeLensExceptionHandler.OnException( ex, this._logger );

            return new ErrorDataPoint( descriptor );
        }
    }

    private class DataPoint : IAsyncCodeLensDataPoint, IDisposable
    {
        private readonly CodeLensProvider _parent;
        private readonly Guid _projectGuid;

        public DataPoint( CodeLensProvider parent, CodeLensDescriptor descriptor, Guid projectGuid )
        {
            this._parent = parent;
            this._projectGuid = projectGuid;
            this.Descriptor = descriptor;
        }

        public async Task<CodeLensDataPointDescriptor> GetDataAsync( CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken )
        {
            try
            {
                // The string names the method on the callback side, and the argument array must
                // match that method's parameters: descriptor first, then context.
                return await this._parent.CallbackService.Value.InvokeAsync<CodeLensDataPointDescriptor>(
                    this,
                    "GetDataPointSummaryAsync",
                    new object[] { this.Descriptor, descriptorContext },
                    cancellationToken );
            }
            catch (Exception ex)
            {
                CodeLensExceptionHandler.OnException( ex, this._parent._logger );

                // Returns a fresh "-" placeholder, so a failed summary shows as empty rather than
                // breaking CodeLens.
                return ErrorDataPoint.DataPointDescriptor;
            }
        }

        public async Task<CodeLensDetailsDescriptor> GetDetailsAsync( CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken )
        {
            try
            {
                return await this._parent.CallbackService.Value.InvokeAsync<CodeLensDetailsDescriptor>(
                    this,
                    "GetDataPointDetailsAsync",
                    new object[] { this.Descriptor, descriptorContext },
                    cancellationToken );
            }
            catch (Exception ex)
            {
                CodeLensExceptionHandler.OnException( ex, this._parent._logger );

                // An empty details descriptor shows no details instead of surfacing the error.
                return new CodeLensDetailsDescriptor();
            }
        }

        public CodeLensDescriptor Descriptor { get; }

        public event AsyncEventHandler InvalidatedAsync;

        /// <summary>
        /// Used as a plain callback by the listener; since an async void method gives the caller no
        /// task to observe, every exception has to be caught inside.
        /// </summary>
        public async void Invalidate()
        {
            try
            {
                // Copying the event to a local keeps an unsubscribe between the null check and the
                // invocation from causing a null reference.
                var eventHandler = InvalidatedAsync;

                if (eventHandler != null)
                {
                    await eventHandler.InvokeAsync( this, EventArgs.Empty );
                }
            }
            catch ( Exception ex )
            {
                CodeLensExceptionHandler.OnException( ex, this._parent._logger );
            }
        }

        /// <summary>
        /// Removes exactly the registration made in CreateDataPointAsync: same project GUID, file
        /// path and Invalidate callback.
        /// </summary>
        public void Dispose() => this._parent._notificationListener.UnregisterClient( this._projectGuid, this.Descriptor.FilePath, this.Invalidate );
    }

    // This data point is used to report any error that occurred while retrieving data.
    // 1) this should never happen in practice, and
    // 2) if this does happen, we don't want CodeLens to break (all the data points will
    //    just be empty).
    private class ErrorDataPoint : IAsyncCodeLensDataPoint
    {
        public ErrorDataPoint( CodeLensDescriptor descriptor ) => this.Descriptor = descriptor;

        public Task<CodeLensDataPointDescriptor> GetDataAsync( CodeLensDescriptorContext descriptorContext, CancellationToken token ) => Task.FromResult( DataPointDescriptor );

        /// <summary>
        /// Builds a new instance on every access, so no caller shares or mutates a common
        /// descriptor.
        /// </summary>
        public static CodeLensDataPointDescriptor DataPointDescriptor
            => new CodeLensDataPointDescriptor
               {
                   Description = "-",
                   TooltipText = "An exception was thrown while retrieving CodeLens data."
               };

        public Task<CodeLensDetailsDescriptor> GetDetailsAsync( CodeLensDescriptorContext descriptorContext, CancellationToken token )
            => Task.FromResult( new CodeLensDetailsDescriptor() );

        public CodeLensDescriptor Descriptor { get; }

        /// <summary>
        /// Subscriptions are discarded because an error point never changes and so never signals
        /// invalidation.
        /// </summary>
        event AsyncEventHandler IAsyncCodeLensDataPoint.InvalidatedAsync
        {
            add { }
            remove { }
        }
    }
}
