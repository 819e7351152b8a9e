// Plain stand-in for the IDE's Roslyn workspace (the IDE is a host and is not rebuilt): a Roslyn
// workspace that also maps projects to the IDE's project hierarchies.
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Host;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.LanguageServices
{
    public abstract class VisualStudioWorkspace : Workspace
    {
        protected VisualStudioWorkspace( HostServices host ) : base( host, WorkspaceKind.Host )
        {
        }

        /// <summary>Gets the IDE hierarchy of a project, or null when the project has none.</summary>
        public abstract IVsHierarchy? GetHierarchy( ProjectId projectId );

        /// <summary>Opens the definition of a symbol in the editor; gives false when there is none to open.</summary>
        public abstract bool TryGoToDefinition( ISymbol symbol, Project project, System.Threading.CancellationToken cancellationToken );

        /// <summary>Opens the definition of a symbol in the editor; gives false when there is none to open.</summary>
        public abstract System.Threading.Tasks.Task<bool> TryGoToDefinitionAsync( ISymbol symbol, Project project, System.Threading.CancellationToken cancellationToken );
    }
}
