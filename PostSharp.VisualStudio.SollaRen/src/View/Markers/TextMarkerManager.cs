/*
 * Keeps one text marker layer per open file path and switches every layer on or off to follow the
 * editor's ShowTextMarkers option. Text views hand over their layers through OnTextViewCreated,
 * and renames move layers to new keys. Roslyn workspace events either refresh a layer's spans when
 * its document's active context changes or dispose the layer when its document closes.
 * StartServiceAsync reads the option and subscribes to the workspace and options events. Reader
 * and Writer attributes mark which methods only read and which change the layer map and visibility
 * flag.
 */
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Options;
using Workspace = Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace;

// ReSharper disable AnnotateNotNullTypeMember

namespace PostSharp.VisualStudio.SollaRen.View.Markers;

[ReaderWriterSynchronized]
[AutoExportService( typeof(IAsyncAutoStartService), typeof(ITextViewEventsListener), typeof(IRenamedFilesEventsListener) ), Shared]
internal sealed class TextMarkerManager : AsyncInitializedObject, IAsyncAutoStartService, ITextViewEventsListener, IRenamedFilesEventsListener
{
    /// <summary>
    /// Layers are keyed by file path. A layer is disposed when a new view replaces it or when its
    /// document closes.
    /// </summary>
    [Child( ItemsRelationship = RelationshipKind.Reference )]
    private readonly AdvisableDictionary<string, TextMarkerLayer> _layers = new();

    /// <summary>
    /// Cached copy of ShowTextMarkers. Option change events compare against it, so layers are
    /// toggled only when the value actually flips.
    /// </summary>
    private bool _markersVisible;

    [Import] private Workspace? RoslynWorkspace { get; set; }

    [Import] private IEditorOptions? EditorOptions { get; set; }

    /// <inheritdoc />
    protected override Task InitializeAsync( CancellationToken cancellationToken )
    {
        return Task.CompletedTask.WithCancellation( cancellationToken );
    }

    [Writer]
    async Task IAsyncAutoStartService.StartServiceAsync( CancellationToken cancellationToken )
    {
        // Waits for initialization to finish before reading options or subscribing to events.
        await this.WhenInitializedAsync( cancellationToken );

        TraceUtility.TraceInformation( "Instantiating TextMarkerManager." );

        this._markersVisible = this.EditorOptions!.ShowTextMarkers;

        if (this._markersVisible)
        {
            // Layers added before the service starts stay disabled, because the flag is still
            // false at that point, so they are enabled here.
            foreach ( var layer in this._layers.Values )
            {
                layer.Enable();
            }
        }

        this.RoslynWorkspace!.DocumentActiveContextChanged += this.OnRoslynDocumentActiveContextChanged;
        this.RoslynWorkspace.DocumentClosed += this.OnRoslynDocumentClosed;

        this.EditorOptions.Changed += this.OnGeneralOptionsChanged;
    }

    [Writer]
    void ITextViewEventsListener.OnTextViewCreated( string filePath, TextMarkerLayer layer )
    {
        // Disposes any earlier layer for the same path, so the path ends up holding only the new
        // layer.
        this.RemoveMarkers( filePath );
        this._layers.Add( filePath, layer );

        if (this._markersVisible)
        {
            layer.Enable();
        }
    }

    [Writer]
    void IRenamedFilesEventsListener.OnFilesRenamed( int count, string[] oldNames, string[] newNames )
    {
        // Pairs oldNames[i] with newNames[i] for the first count entries and skips files that have
        // no layer.
        for ( var i = 0; i < count; i++ )
        {
            if (this._layers.TryGetValue( oldNames[i], out var layer ))
            {
                // Removing and re-adding moves the same layer object to its new key without
                // disposing it.
                this._layers.Remove( oldNames[i] );
                this._layers.Add( newNames[i], layer );
            }
        }
    }

    [Reader]
    private void OnRoslynDocumentActiveContextChanged( object? sender, DocumentActiveContextChangedEventArgs e )
    {
        if (!this._markersVisible)
        {
            return;
        }

        // The new context id may not resolve in the current solution, and in that case no layer is
        // touched.
        var document = this.RoslynWorkspace!.CurrentSolution.GetDocument( e.NewActiveContextDocumentId );

        if (document == null)
        {
            return;
        }

        if (this._layers.TryGetValue( document.FilePath!, out var layer ))
        {
            layer.InvalidateEnhancedSpans();
        }
    }

    [Writer]
    private void OnRoslynDocumentClosed( object? sender, DocumentEventArgs e )
    {
        this.RemoveMarkers( e.Document.FilePath! );
    }

    [Writer]
    private void OnGeneralOptionsChanged( object? sender, EventArgs args )
    {
        TraceUtility.TraceInformation( "Global options changed." );

        // For example, if the option goes from true to false, the flag becomes false and every
        // layer is disabled, while an event that leaves the value unchanged does nothing.
        if (this._markersVisible != this.EditorOptions!.ShowTextMarkers)
        {
            this._markersVisible = this.EditorOptions.ShowTextMarkers;

            foreach ( var layer in this._layers.Values )
            {
                if (this._markersVisible)
                {
                    layer.Enable();
                }
                else
                {
                    layer.Disable();
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when the path has no layer; otherwise disposes the layer before dropping its
    /// entry.
    /// </summary>
    private void RemoveMarkers( string filePath )
    {
        if (this._layers.TryGetValue( filePath, out var layer ))
        {
            layer.Dispose();
            this._layers.Remove( filePath );
        }
    }
}
