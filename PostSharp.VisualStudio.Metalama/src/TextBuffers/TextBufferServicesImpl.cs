#region Usings

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Metalama.Framework.DesignTime.Contracts.Classification;
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Threading;
using PostSharp.Extensibility;
using PostSharp.VisualStudio;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.Threading;
using PostSharp.VisualStudio.Metalama;
using PostSharp.VisualStudio.Metalama.Utilities;
using Document = Microsoft.CodeAnalysis.Document;
using TextSpan = Microsoft.VisualStudio.Text.Span;

#endregion Usings

namespace PostSharp.VisualStudio.Metalama.TextBuffers;

/// <summary>
/// Handles the classifications and quick info for the text buffer. There is one instance + state per open file.
/// When there is a different file, there is a different instance of this class.
/// </summary>
internal sealed partial class TextBufferServicesImpl : IClassifier, IAsyncQuickInfoSource, IDisposable
{
    private record ClassificationTrackingSpan(ITrackingSpan TrackingSpan, IClassificationType ClassificationType);

    private record DocumentClassificationResult(
        ImmutableArray<ClassificationTrackingSpan> TrackingSpans,
        IDesignTimeClassifiedTextCollection ClassifiedTextCollection,
        ImmutableArray<ClassificationSpan> OriginalSpans,
        ITextSnapshot OriginalSnapshot);

    private Project? _project;

    /// <summary>
    /// Invoked by the Visual Studio Editor when there are changes in this IClassifier.
    /// </summary>
    public event EventHandler<ClassificationChangedEventArgs>? ClassificationChanged;
    
    private void OnClassificationChanged()
    {
        // If we have a snapshot, it means that we have classified code, so we need to notify to update classifications, otherwise it will
        // remove them. 
        // This may actually not be true, as we may have classified many snapshots.
        var snapshot = this._snapshot;

        if ( snapshot != null && this.ClassificationChanged != null )
        {
            this._logger.Trace?.Log( "Raising change notifications." );
            var span = new SnapshotSpan( snapshot, TextSpan.FromBounds( 0, snapshot.Length ) );
            this.ClassificationChanged?.Invoke( this, new ClassificationChangedEventArgs( span ) );
        }
    }

    /// <summary>
    /// Gets all the <see cref="ClassificationSpan"/> objects that intersect with the given range of text.
    /// </summary>
    /// <param name="span">The span to search within</param>
    /// <returns>A list of ITagSpan(Of ClassificationTag) objects that intersect with <paramref name="span"/>.</returns>
    IList<ClassificationSpan> IClassifier.GetClassificationSpans( SnapshotSpan span )
    {
        // Without initialized services or a licence, nothing is coloured and no background work is
        // started.
        if (!this._services.IsInitialized || !this._services.LicensingService.IsLicensed)
        {
            return new List<ClassificationSpan>();
        }

        var snapshot = span.Snapshot;

        // A snapshot that no longer maps to an open Roslyn document gets no colouring.
        if ( snapshot.GetOpenDocumentInCurrentContextWithChanges() is not { } documentWithChanges )
        {
            return Array.Empty<ClassificationSpan>();
        }

        // It may happen that the buffer is from a different solution/version, or that the project has changed.
        if ( !ReferenceEquals( this._snapshot, snapshot )
             || this._project is null
             || !(this._project.AllProjectReferences == documentWithChanges.Project.AllProjectReferences)
             || this._revision != this._lastRequestedRevision )
        {
            // Cancel the previous classification.
            this._cancellationTokenSource?.Cancel();

            // We defer if the previous classification is pending or if less than a sec elapsed since it finished.
            if ( this._lastGetClassificationsTask is not { Status: TaskStatus.RanToCompletion }
                 || (this._timeSinceClassificationTaskLastFinished != null
                     && this._timeSinceClassificationTaskLastFinished.ElapsedMilliseconds < 1000) )
            {
                // Remember the snapshot and revision so the quiet-period tick classifies the
                // newest request, and so a later call with the same revision does not restart the
                // timer for an unchanged licence or project state.
                this._lastRequestedSnapshot = snapshot;
                this._lastRequestedRevision = this._revision;
                // Each restart pushes the tick back by the full two seconds, so a burst of
                // keystrokes produces a single classification once typing pauses.
                this._bufferChangedQuietPeriodTimer!.Restart();
            }
            else
            {
                // The task is discarded on purpose; its result reaches the editor through
                // _lastDocumentClassificationResult and the ClassificationChanged event, not
                // through this call.
                _ = this.StartGetClassificationsTask( snapshot );
            }
        }

        // Until a classification has completed, an empty list is returned rather than spans from a
        // different document state.
        if ( this._lastDocumentClassificationResult  == null || this._lastDocumentClassificationResult.TrackingSpans.IsDefault )
        {
            // No classifications available.
            return Array.Empty<ClassificationSpan>();
        }
        else if ( ReferenceEquals( this._lastDocumentClassificationResult.OriginalSnapshot, snapshot ) )
        {
            // If the current snapshot is the one from the last classification, just return the spans.
            return this._lastDocumentClassificationResult.OriginalSpans.Where( s => s.Span.IntersectsWith( span ) ).ToList();
        }
        else
        {
            // If the current snapshot is different from the original one, we need to track and classify the text spans of the latest snapshot.
            return
                this._lastDocumentClassificationResult
                    .TrackingSpans
                    .Select( c => new ClassificationSpan( c.TrackingSpan.GetSpan( snapshot ), c.ClassificationType ) )
                    .Where( c => c.Span.IntersectsWith( span ) )
                    .ToList();
        }
    }

    /// <summary>
    /// Started at construction, so the one-second check in GetClassificationSpans has a time base
    /// even before the first classification finishes.
    /// </summary>
    private readonly Stopwatch _timeSinceClassificationTaskLastFinished = Stopwatch.StartNew();

    /// <summary>
    /// Event which is raised when the quiet period timer fires. This event is raised on the main thread.
    /// </summary>
    private void OnBufferChangedQuietPeriodTimerTick( object? sender, EventArgs e )
    {
        // Runs whatever snapshot was last requested; the snapshot the editor shows may already be
        // newer and will trigger another request.
        this.StartGetClassificationsTask( this._lastRequestedSnapshot );
    }

    /// <summary>
    /// Gets a Visual Studio classification type from a Metalama classification.
    /// </summary>
    private IClassificationType? GetClassificationType( DesignTimeTextSpanClassification classification )
    {
        // Classifications without a mapping here produce no span and are dropped by the caller.
        var identifier = classification switch
        {
            DesignTimeTextSpanClassification.Dynamic => "Metalama/Dynamic",
            DesignTimeTextSpanClassification.TemplateKeyword => "Metalama/TemplateKeyword",
            DesignTimeTextSpanClassification.CompileTimeVariable => "Metalama/CompileTimeVariable",
            DesignTimeTextSpanClassification.CompileTime => "Metalama/CompileTime",
            _ => null
        };

        return identifier != null ? this._services.RegistryService.GetClassificationType( identifier ) : null;
    }

    /// <summary>
    /// Guards the swap of _waitingForClassificationServiceTaskSource so two concurrent
    /// project-change events cannot both replace it.
    /// </summary>
    private readonly object _onProjectChangedLock = new();

    private readonly CancellationTokenSource _disposingCancellationSource = new();

    /// <summary>
    /// Stays pending while a classification service reload is expected; GetClassificationsImplAsync
    /// waits on it so it does not classify with a stale or missing service.
    /// </summary>
    private TaskCompletionSource<bool> _waitingForClassificationServiceTaskSource = new();

    private readonly ITextBufferServiceDependencies _services;
    private readonly ITextBuffer2 _textBuffer;
    private readonly global::Metalama.Backstage.Diagnostics.ILogger _logger;
    private readonly QuietPeriodTimer? _bufferChangedQuietPeriodTimer;

    private IClassificationService? _classificationService;

    /// <summary>
    /// Text buffer services for a buffer, however, different Metalama projects in a solution will have a different classifier.
    /// </summary>
    public TextBufferServicesImpl( ITextBuffer2 textBuffer, ITextBufferServiceDependencies services )
    {
        this._textBuffer = textBuffer;

        this._services = services;

        var filePath = textBuffer.CurrentSnapshot.GetOpenDocumentInCurrentContextWithChanges()?.FilePath;
        this._logger = BackstageServiceFactory.ServiceProvider.GetLoggerFactory().GetLogger( "TextBufferServices" ).WithPrefix( "'" + (filePath ?? "<no document>") + "'" );
        
        // Two seconds of quiet is the debounce window for buffer changes.
        this._bufferChangedQuietPeriodTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( 2 ), this._logger );
        this._bufferChangedQuietPeriodTimer.Tick += this.OnBufferChangedQuietPeriodTimerTick;
        textBuffer.Changed += this.OnBufferTextChanged;

        // Initialization waits on shared services and may do project work, so it runs off the
        // constructor's thread; the disposing token stops it if the buffer closes first.
        Task.Run( async () => await this.InitializeAsync( this._disposingCancellationSource.Token ) );
    }

    private async Task InitializeAsync( CancellationToken cancellationToken )
    {
        this._logger.Trace?.Log( "Initializing." );

        // Event subscriptions below need the initialized services, so they are only made after
        // this completes.
        await this._services.WhenInitializedAsync( cancellationToken );

        ((INotifyPropertyChanged) this._services.LicensingService).PropertyChanged += this.OnLicensingChanged;
        
        this._services.MetalamaServiceProvider.ProjectChanged += this.OnProjectChanged;
        this._services.MetalamaServiceProvider.ProjectChangedDelayed += this.OnProjectChangedDelayed;

        await this.LoadClassificationServiceAsync( cancellationToken );
    }

    private void OnLicensingChanged( object? sender, PropertyChangedEventArgs e )
    {
        // Only the licence state matters; other property changes leave the colouring unaffected.
        if ( e.PropertyName == "IsLicensed" )
        {
            // Bumping the revision makes the next GetClassificationSpans call see a mismatch with
            // _lastRequestedRevision and request a fresh classification.
            Interlocked.Increment( ref this._revision );
            this._logger.Trace?.Log( "Licensing has changed." );
            _ = Task.Run( async () => await this.LoadClassificationServiceAsync( this._disposingCancellationSource.Token ) );
        }
    }

    private void OnProjectChanged( ProjectId obj )
    {
        lock ( this._onProjectChangedLock )
        {
            // Only a completed source is replaced; if one is still pending, a reload is already
            // awaited and waiters should keep the same task.
            if ( this._waitingForClassificationServiceTaskSource.Task.IsCompleted )
            {
                // If this happens twice in a row, it means that we already have the new somewhere.
                this._waitingForClassificationServiceTaskSource = new TaskCompletionSource<bool>();
            }
        }
    }

    private void OnProjectChangedDelayed( ProjectId projectId )
    {
        // Project changes elsewhere in the solution are ignored; _projectId is set only once a
        // project has been found for this buffer.
        if ( this._projectId == projectId )
        {
            Interlocked.Increment( ref this._revision );

            this._logger.Trace?.Log( "The project has changed." );
            _ = Task.Run( async () => await this.LoadClassificationServiceAsync( this._disposingCancellationSource.Token ) );
            // Notifying the editor now makes it call GetClassificationSpans, which sees the bumped
            // revision and schedules reclassification.
            this.OnClassificationChanged();
        }
    }

    /// <summary>
    /// Code that is executed on thethread pool to load the classification service the first time.
    /// </summary>
    private async Task LoadClassificationServiceAsync( CancellationToken cancellationToken )
    {
        this._logger.Trace?.Log( "Reloading project settings." );

        await this._services.WhenInitializedAsync( cancellationToken );

        try
        {
            if ( this._textBuffer.CurrentSnapshot.GetOpenDocumentInCurrentContextWithChanges() is not {} document )
            {
                this._logger.Warning?.Log( "Cannot get the document." );
                this._classificationService = null;

                return;
            }
            else if ( document.FilePath == null || document.FilePath.StartsWith( Path.GetTempPath() ) )
            {
                this._logger.Trace?.Log( "The document is a temporary file." );
                this._classificationService = null;

                return;
            }

            // There may be a new workspace, so we need the latest Workspace value.
            await this._services.WorkspaceProvider.GetFinalWorkspaceAsync(
                () => this._textBuffer.CurrentSnapshot.GetOpenDocumentInCurrentContextWithChanges()?.Project.Solution.Workspace,
                cancellationToken );

            // Restarts classification of the last snapshot, if any, now that the workspace may
            // have changed.
            this.ResetCache();
            
            if ( document.Project is not {} project )
            {
                this._logger.Warning?.Log( "Cannot get the project." );
                this._classificationService = null;

                return;
            }

            if (!this._services.LicensingService.IsLicensed)
            {
                this._logger.Warning?.Log("Not licensed.");
                this._classificationService = null;

                return;
            }

            // Any Metalama project will have an ICompilerServiceProvider service.
            this._projectId = project.Id;

            if ( await this._services.MetalamaServiceProvider.GetServiceProviderAsync( project, cancellationToken ) is not {} serviceProvider )
            {
                this._logger.Trace?.Log( "Metalama is not used in the project." );
                this._classificationService = null;

                return;
            }

            this._classificationService = CompileTimeServiceProviderHelper.GetServiceSafe<IClassificationService>(serviceProvider);

            if ( this._classificationService == null )
            {
                this._logger.Warning?.Log( "Cannot get IClassificationService" );
            }
            else
            {
                this._logger.Trace?.Log( "We have a Metalama project. Watching for buffer changes." );
            }
        }
        finally
        {
            // Completes on every exit path, including early returns and exceptions, so
            // classification tasks waiting on it are never stuck.
            this._waitingForClassificationServiceTaskSource.TrySetResult( true );

            // Tells the editor to ask again, so colouring is refreshed or cleared to match the new
            // service state.
            this.OnClassificationChanged();
        }
    }

    /// <summary>
    /// Starts a asynchronous task that services the <see cref="IClassifier.GetClassificationSpans"/> method. The returned value
    /// will never be <c>null</c>.
    /// </summary>
    private Task<DocumentClassificationResult?>? StartGetClassificationsTask( ITextSnapshot snapshot )
    {
        this._logger.Trace?.Log( "StartGetClassificationsAsync" );

        // Only one classification runs at a time; the previous one is cancelled before the new
        // source replaces it.
        var cancellationTokenSource = this._cancellationTokenSource;

        if ( cancellationTokenSource is not null )
        {
            this._logger.Trace?.Log( "Cancelling the previous task." );
            cancellationTokenSource.Cancel();
        }

        var newCancellationTokenSource = this._cancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = newCancellationTokenSource.Token;

        // Recorded before the task starts, so GetClassificationSpans and GetClassificationsAsync
        // treat this snapshot as already requested.
        this._snapshot = snapshot;

        var document = snapshot.GetOpenDocumentInCurrentContextWithChanges();

        if ( document == null )
        {
            this._logger.Warning?.Log( "Cannot get the document" );
            // A completed null result keeps _lastGetClassificationsTask non-null and lets the next
            // request be started directly rather than deferred.
            this._lastGetClassificationsTask = Task.FromResult<DocumentClassificationResult?>( null );
            this._project = null;
        }
        else
        {
            this._logger.Trace?.Log( "Scheduling GetClassificationsImplAsync" );
            this._project = document.Project;
            this._lastGetClassificationsTask = Task.Run( () => this.GetClassificationsImplAsync( snapshot, document, cancellationToken ), cancellationToken );
        }

        return this._lastGetClassificationsTask;
    }

    private async Task<DocumentClassificationResult?> GetClassificationsAsync( ITextSnapshot snapshot, CancellationToken cancellationToken )
    {
        this._logger.Trace?.Log( "GetClassificationsAsync" );

        var task = this._lastGetClassificationsTask;

        // Reuses the running or finished task for the same snapshot instead of starting duplicate
        // work.
        if ( ReferenceEquals( this._snapshot, snapshot ) && task is not null )
        {
            this._logger.Trace?.Log( "There already is a suitable snapshot and task." );
            
            // The snapshot is identical to the latest snapshot for which we had requested a classification.
            // Just return the result.
            return await task.WithCancellation( cancellationToken );
        }
        else
        {
            return await this.StartGetClassificationsTask( snapshot )!.WithCancellation( cancellationToken )!;
        }
    }

    /// <summary>
    /// Code that is executed on the thread pool to request the classification.
    /// </summary>
    private async Task<DocumentClassificationResult?> GetClassificationsImplAsync( ITextSnapshot snapshot, Document document, CancellationToken cancellationToken )
    {
        if (!this._services.IsInitialized)
        {
            this._logger.Trace?.Log( "Awaiting for the services to be initialized to get classification." );
            await this._services.WhenInitializedAsync( cancellationToken );
        }
        
        // Waits out a pending service reload triggered by a project change before reading
        // _classificationService.
        if ( !this._waitingForClassificationServiceTaskSource.Task.IsCompleted )
        {
            this._logger.Trace?.Log( "Awaiting for an ICompilerServiceProvider." );
            await this._waitingForClassificationServiceTaskSource.Task;
        }

        if ( this._classificationService is not { } classificationService )
        {
            this._logger.Trace?.Log( "IClassificationService is not available." );

            return null;
        }

        // Getting the syntax tree is a cheap operation.
        if ( await document.GetSyntaxRootAsync( cancellationToken ) is not { } syntaxRoot )
        {
            this._logger.Trace?.Log( "Cannot get the syntax root." );

            return null;
        }

        // A syntax-only check that avoids building the costlier semantic model for files with no
        // compile-time code.
        if ( !classificationService.ContainsCompileTimeCode( syntaxRoot ) )
        {
            this._logger.Trace?.Log( "The buffer does not contain compile-time code." );
            return null;
        }

        if ( await document.GetSemanticModelAsync( cancellationToken ) is not { } semanticModel )
        {
            this._logger.Trace?.Log( "Cannot get the semantic model." );

            return null;
        }

        var semanticTextCollection =
            classificationService.GetClassifiedTextSpans(
                semanticModel,
                document.Project.AnalyzerOptions.AnalyzerConfigOptionsProvider,
                cancellationToken );

        // The work can no longer be cancelled past this point; clearing the field keeps later
        // cancel calls away from a finished task.
        this._cancellationTokenSource = null;

        var originalClassificationSpans = ImmutableArray.CreateBuilder<ClassificationSpan>();

        foreach ( var classifiedSpan in semanticTextCollection.GetClassifiedTextSpans() )
        {
            var classificationType = this.GetClassificationType( classifiedSpan.Classification );
            
            if ( classificationType != null )
            {
                // Spans come from the semantic model of the document taken from this snapshot, so
                // their offsets are used as-is against it.
                var span = new SnapshotSpan( snapshot, classifiedSpan.Span.Start, classifiedSpan.Span.Length );

                originalClassificationSpans.Add( new ClassificationSpan( span, classificationType ) );
            }
        }

        // Fire the event saying that the current snapshot complete classification, without any spans, will be
        // replaced by one for which we'll have spans.

        this.OnClassificationChanged();

        // Starts the one-second window in which GetClassificationSpans defers new requests to the
        // quiet-period timer.
        this._timeSinceClassificationTaskLastFinished.Restart();

        this._lastDocumentClassificationResult =
            new DocumentClassificationResult(
                originalClassificationSpans.Select( c => new ClassificationTrackingSpan( snapshot.CreateTrackingSpan( c.Span, SpanTrackingMode.EdgeInclusive ), c.ClassificationType ) ).ToImmutableArray(),
                semanticTextCollection,
                originalClassificationSpans.ToImmutable(),
                snapshot );

        return this._lastDocumentClassificationResult;
    }

    private void OnBufferTextChanged( object sender, TextContentChangedEventArgs e )
    {
        this._logger.Trace?.Log( "The text buffer has changed." );
        
        var snapshot = this._snapshot;

        // Only an edit that moves the buffer past the classified snapshot cancels the running
        // task.
        if ( snapshot is not null && snapshot.Version != e.AfterVersion )
        {
            this._logger.Trace?.Log( "Cancelling the task because the buffer has changed." );
            this._cancellationTokenSource?.Cancel();
        }
    }

    /// <summary>
    /// Restarts the classification over the current active snapshot.
    /// </summary>
    private void ResetCache()
    {
        // Nothing to restart before the editor has requested any snapshot.
        if ( this._snapshot is not null )
        {
            this.StartGetClassificationsTask( this._snapshot );
        }
    }

    private volatile ITextSnapshot? _snapshot;

    private volatile CancellationTokenSource? _cancellationTokenSource;

    private volatile Task<DocumentClassificationResult?>? _lastGetClassificationsTask;

    private DocumentClassificationResult? _lastDocumentClassificationResult;

    /// <summary>
    /// The snapshot that was requested the most recently to classify.
    /// </summary>
    private ITextSnapshot? _lastRequestedSnapshot;

    private int _lastRequestedRevision;

    private volatile int _revision;
    private ProjectId? _projectId;

    public void Dispose()
    {
        this._logger.Trace?.Log( "Disposing." );
        this._disposingCancellationSource.Cancel();

        // The handlers are only attached after initialization, so they are only detached in that
        // case.
        if ( this._services is { IsInitialized: true } )
        {
            this._services.MetalamaServiceProvider.ProjectChangedDelayed -= this.OnProjectChangedDelayed;
            this._services.MetalamaServiceProvider.ProjectChanged -= this.OnProjectChanged;
        }

        this._textBuffer.Changed -= this.OnBufferTextChanged;
    }

    private async ValueTask<Brush?> GetThemedBrushAsync( __VSSYSCOLOREX colorComponent, double opacity = 1 )
    {
        if ( this._shell == null )
        {
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            this._shell = await Microsoft.VisualStudio.Shell.ServiceProvider.GetGlobalServiceAsync<IVsUIShell, IVsUIShell2>();
        }

        await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

        // The result is a Win32 colour value, converted to a System.Drawing colour before being
        // scaled by the opacity.
        this._shell.GetVSSysColorEx( (int) colorComponent, out var nativeResult );
        var colorResult = System.Drawing.ColorTranslator.FromWin32( (int) nativeResult );

        // Opacity scales the alpha channel; for example 0.5 with an alpha of 255 gives 127.
        var brush = new SolidColorBrush( System.Windows.Media.Color.FromArgb(
                                             (byte) (opacity * colorResult.A),
                                             colorResult.R,
                                             colorResult.G,
                                             colorResult.B ) );

        return brush;
    }

    private Microsoft.VisualStudio.Shell.Interop.IVsUIShell2? _shell;
}
