using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    /// <summary>
    /// A service that finishes its initialization asynchronously after it is created.
    /// </summary>
    public interface IAsyncInitializedService
    {
        event System.EventHandler Initialized;

        bool IsInitialized { get; }

        Task WhenInitializedAsync( CancellationToken cancellationToken );
    }

    /// <summary>
    /// A service whose members must be called on the thread that owns it.
    /// </summary>
    public interface IThreadAffineService
    {
    }

    /// <summary>
    /// The repository of the own services of a package, loaded when the package loads.
    /// </summary>
    public interface IOwnServiceRepository
    {
        void Initialize();
    }
}
