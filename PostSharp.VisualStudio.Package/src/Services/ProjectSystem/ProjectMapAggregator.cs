/*
 * Keeps one ProjectMap per project file path and fills its two halves from two event sources:
 * editor project events set DteProjectInfo, and Roslyn workspace events add or drop entries in
 * RoslynProjects keyed by project Id. Each handler runs as a writer under the class's
 * reader-writer lock and creates the entry on first sight through GetOrCreate. An entry is deleted
 * once both halves are empty. A change is forwarded to the change processor only when the other
 * half is already present, but every removal that finds an entry is forwarded.
 */
using System;
using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Build;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem;

/// <summary>
/// Aggregates project data from <see cref="DteProjectEvents"/> and <see cref="RoslynProjectEvents"/>
/// into a dictionary of <see cref="ProjectMap"/> keyed by project file path (case-insensitive).
/// After each update, notifies the <see cref="ProjectMapChangeProcessor"/>.
/// </summary>
[Aggregatable]
[ReaderWriterSynchronized]
[OwnExport( typeof(IDteProjectEventsListener), typeof(IProjectMapSource) )]
internal sealed class ProjectMapAggregator : IDteProjectEventsListener, IRoslynProjectEventsListener, IProjectMapSource
{
    /// <summary>
    /// Owned by this aggregator and receives every notification raised by OnProjectMapChanged.
    /// </summary>
    private readonly ProjectMapChangeProcessor _projectMapChangeProcessor = new();
    
    [Child(ItemsRelationship = RelationshipKind.Composition)]
    private AdvisableDictionary<string,ProjectMap> _maps = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lookup uses the dictionary's case-insensitive comparer, so "C:\A.csproj" and "c:\a.csproj"
    /// share one entry; a new entry starts empty for the caller to fill.
    /// </summary>
    private ProjectMap GetOrCreate(string path)
    {
        if (this._maps.TryGetValue( path, out var map ))
        {
            return map;
        }

        map = new ProjectMap(path);
        this._maps.Add( path, map );
        return map;
    }

    private void OnProjectMapChanged()
    {
        this._projectMapChangeProcessor.OnProjectMapChangedAsync();
    }


    // ------------------------------------------------------------------
    // IDteProjectEventsListener
    // ------------------------------------------------------------------

    [Writer]
    void IDteProjectEventsListener.OnDteProjectChanged(EnvDTE.Project dteProject)
    {
        if (!PsDteProjectInfo.TryCreate( dteProject, out var psInfo ))
        {
            return;
        }

        var map = this.GetOrCreate( psInfo.Path );
        map.DteProjectInfo = psInfo;

        // Without any Roslyn project the map is only half built, so the update is stored silently
        // and the later Roslyn event sends the notification.
        if (map.RoslynProjects.Count > 0)
        {
            this.OnProjectMapChanged();
        }
    }


    [Writer]
    void IDteProjectEventsListener.OnDteProjectRemoved(EnvDTE.Project dteProject)
    {
        var path = dteProject.GetFullNameSafe();

        if (string.IsNullOrEmpty( path ))
        {
            return;
        }

        if (!this._maps.TryGetValue( path, out var map ))
        {
            return;
        }

        map.DteProjectInfo = null;

        // While Roslyn projects still use this path the entry stays, and only its editor half is
        // cleared.
        if (map.RoslynProjects.Count == 0)
        {
            this._maps.Remove( path! );
        }

        this.OnProjectMapChanged();
    }

    // ------------------------------------------------------------------
    // IRoslynProjectEventsListener
    // ------------------------------------------------------------------

    [Writer]
    void IRoslynProjectEventsListener.OnRoslynProjectChanged(Microsoft.CodeAnalysis.Project roslynProject)
    {
        var path = roslynProject.FilePath;

        if (path == null)
        {
            return;
        }

        var map = this.GetOrCreate( path );
        // Indexer assignment replaces an earlier project with the same Id instead of adding a
        // duplicate, so repeated change events keep one entry per Id.
        map.RoslynProjects[roslynProject.Id] = roslynProject;

        if (map.DteProjectInfo != null)
        {
            this.OnProjectMapChanged();
        }
    }

    [Writer]
    void IRoslynProjectEventsListener.OnRoslynProjectRemoved(Microsoft.CodeAnalysis.Project roslynProject)
    {
        var path = roslynProject.FilePath;

        if (path == null)
        {
            return;
        }

        if (!this._maps.TryGetValue( path, out var map ))
        {
            return;
        }

        map.RoslynProjects.Remove( roslynProject.Id );

        // Removing one of two Ids keeps the entry; it goes only when neither half remains.
        if (map.DteProjectInfo == null && map.RoslynProjects.Count == 0)
        {
            this._maps.Remove( path! );
        }

        this.OnProjectMapChanged();
    }

    // ------------------------------------------------------------------
    // IProjectMapSource
    // ------------------------------------------------------------------

    IEnumerable<ProjectMap> IProjectMapSource.GetAll() => System.Collections.Immutable.ImmutableList.ToImmutableList(this._maps.Values);

    /// <summary>
    /// Clears every entry without calling OnProjectMapChanged, so the processor is not told.
    /// </summary>
    void IProjectMapSource.Reset() => this._maps.Clear();
}
