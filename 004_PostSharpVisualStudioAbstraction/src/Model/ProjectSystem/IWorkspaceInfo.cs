using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.Model.ProjectSystem
{
    /// <summary>
    /// A project of the open solution.
    /// </summary>
    public interface IProjectInfo
    {
        /// <summary>Reads the MSBuild project under the project's lock.</summary>
        ValueTask<T> ReadAsync<T>( Func<Microsoft.Build.Evaluation.Project, T> read );

        /// <summary>Changes the MSBuild project under the project's write lock.</summary>
        ValueTask WriteAsync( Action<Microsoft.Build.Evaluation.Project> write );
    }

    /// <summary>
    /// The open solution and its projects.
    /// </summary>
    public interface ISolutionInfo
    {
        ValueTask<IProjectInfo> WaitForProjectAsync( PsProjectId projectId, CancellationToken cancellationToken );
    }

    /// <summary>
    /// The workspace of the IDE: gives the solution that is open, once it is loaded.
    /// </summary>
    public interface IWorkspaceInfo
    {
        Task<ISolutionInfo> GetSolutionAsync( CancellationToken cancellationToken );
    }
}
