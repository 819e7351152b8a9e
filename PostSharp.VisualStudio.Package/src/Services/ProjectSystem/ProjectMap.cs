/*
 * Links a project path to its DTE project info and to the Roslyn projects keyed by ProjectId, with
 * access guarded by a reader-writer lock.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    [ReaderWriterSynchronized]
    internal sealed class ProjectMap
    {
        private readonly string path;
        private PsDteProjectInfo dteProjectInfo;

        public ProjectMap( string path )
        {
            this.path = path;
        }

        public string Path => this.path;

        public PsDteProjectInfo DteProjectInfo
        {
            get => this.dteProjectInfo;
            set => this.dteProjectInfo = value;
        }

        /// <summary>
        /// The dictionary's values are declared as child items of this object for PostSharp's
        /// aggregation model.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.DependencyComposition )]
        public AdvisableDictionary<ProjectId, Project> RoslynProjects { get; } = new AdvisableDictionary<ProjectId, Project>();
    }
}
