// Small working replacement of the second framework's design-time contracts (Metalama.Framework.DesignTime.Contracts),
// written from their callers. The compiler of each project that uses the framework runs in the user's build
// and is a host: it registers its service provider with the entry point manager of this process, and the
// IDE's consumers find it there by the framework version that the project references.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Metalama.Framework.DesignTime.Contracts.EntryPoint
{
    /// <summary>Base of the services that a project's compiler offers to the IDE.</summary>
    public interface ICompilerService
    {
    }

    /// <summary>The services of the compiler of the given framework version.</summary>
    public interface ICompilerServiceProvider
    {
        Version Version { get; }

        object? GetService( Type serviceType );
    }

    /// <summary>A version of the contracts that the IDE and a compiler both must understand.</summary>
    public sealed record ContractVersion( string Version, int Revision );

    public static class CurrentContractVersions
    {
        /// <summary>The contract versions that this side understands.</summary>
        public static ImmutableArray<ContractVersion> All { get; } = ImmutableArray.Create( new ContractVersion( "1.0", 1 ) );
    }

    /// <summary>The IDE's view of the registered compilers, limited to the contract versions it understands.</summary>
    public interface IDesignTimeEntryPointConsumer
    {
        /// <summary>Calls <paramref name="action"/> for each compatible provider, now and when one registers.</summary>
        void ObserveOnServiceProviderRegistered( Action<ICompilerServiceProvider> action );

        /// <summary>Calls <paramref name="action"/> for each provider that shares no contract version with the consumer.</summary>
        void ObserveOnContractVersionMismatchDetected( Action<ICompilerServiceProvider> action );

        /// <summary>Gets the provider of the given framework version, waiting until it registers.</summary>
        ValueTask<ICompilerServiceProvider?> GetServiceProviderAsync( Version version, CancellationToken cancellationToken );
    }

    /// <summary>Where compilers register their services and the IDE finds them.</summary>
    public sealed class DesignTimeEntryPointManager
    {
        private readonly object _sync = new();
        private readonly List<(ICompilerServiceProvider Provider, ImmutableArray<ContractVersion> ContractVersions)> _providers = new();
        private readonly List<Consumer> _consumers = new();
        private Action<string>? _logger;

        public static DesignTimeEntryPointManager Instance { get; } = new();

        public void SetLogger( Action<string>? logger ) => this._logger = logger;

        public IDesignTimeEntryPointConsumer GetConsumer( ImmutableArray<ContractVersion> contractVersions )
        {
            var consumer = new Consumer( this, contractVersions );

            lock ( this._sync )
            {
                this._consumers.Add( consumer );
            }

            return consumer;
        }

        /// <summary>Called by the compiler of a project, with the contract versions it understands.</summary>
        public void RegisterServiceProvider( ICompilerServiceProvider provider, ImmutableArray<ContractVersion> contractVersions )
        {
            Consumer[] consumers;

            lock ( this._sync )
            {
                this._providers.Add( (provider, contractVersions) );
                consumers = this._consumers.ToArray();
            }

            this._logger?.Invoke( $"Registered the service provider of version {provider.Version}." );

            foreach ( var consumer in consumers )
            {
                consumer.OnRegistered( provider, contractVersions );
            }
        }

        private (ICompilerServiceProvider Provider, ImmutableArray<ContractVersion> ContractVersions)[] GetProviders()
        {
            lock ( this._sync )
            {
                return this._providers.ToArray();
            }
        }

        private sealed class Consumer : IDesignTimeEntryPointConsumer
        {
            private readonly DesignTimeEntryPointManager _manager;
            private readonly ImmutableArray<ContractVersion> _contractVersions;
            private readonly List<Action<ICompilerServiceProvider>> _registeredActions = new();
            private readonly List<Action<ICompilerServiceProvider>> _mismatchActions = new();
            private readonly Dictionary<Version, TaskCompletionSource<ICompilerServiceProvider?>> _waiters = new();

            public Consumer( DesignTimeEntryPointManager manager, ImmutableArray<ContractVersion> contractVersions )
            {
                this._manager = manager;
                this._contractVersions = contractVersions;
            }

            private bool IsCompatible( ImmutableArray<ContractVersion> contractVersions ) => contractVersions.Any( this._contractVersions.Contains );

            public void ObserveOnServiceProviderRegistered( Action<ICompilerServiceProvider> action )
            {
                lock ( this._registeredActions )
                {
                    this._registeredActions.Add( action );
                }

                foreach ( var registration in this._manager.GetProviders().Where( p => this.IsCompatible( p.ContractVersions ) ) )
                {
                    action( registration.Provider );
                }
            }

            public void ObserveOnContractVersionMismatchDetected( Action<ICompilerServiceProvider> action )
            {
                lock ( this._mismatchActions )
                {
                    this._mismatchActions.Add( action );
                }

                foreach ( var registration in this._manager.GetProviders().Where( p => !this.IsCompatible( p.ContractVersions ) ) )
                {
                    action( registration.Provider );
                }
            }

            public async ValueTask<ICompilerServiceProvider?> GetServiceProviderAsync( Version version, CancellationToken cancellationToken )
            {
                TaskCompletionSource<ICompilerServiceProvider?> waiter;

                lock ( this._waiters )
                {
                    var registration = this._manager.GetProviders()
                        .FirstOrDefault( p => p.Provider.Version == version && this.IsCompatible( p.ContractVersions ) );

                    if ( registration.Provider != null )
                    {
                        return registration.Provider;
                    }

                    if ( !this._waiters.TryGetValue( version, out waiter! ) )
                    {
                        waiter = new TaskCompletionSource<ICompilerServiceProvider?>( TaskCreationOptions.RunContinuationsAsynchronously );
                        this._waiters.Add( version, waiter );
                    }
                }

                var cancelled = new TaskCompletionSource<ICompilerServiceProvider?>();

                using ( cancellationToken.Register( () => cancelled.TrySetCanceled( cancellationToken ) ) )
                {
                    return await await Task.WhenAny( waiter.Task, cancelled.Task );
                }
            }

            public void OnRegistered( ICompilerServiceProvider provider, ImmutableArray<ContractVersion> contractVersions )
            {
                if ( !this.IsCompatible( contractVersions ) )
                {
                    foreach ( var action in this.Snapshot( this._mismatchActions ) )
                    {
                        action( provider );
                    }

                    return;
                }

                TaskCompletionSource<ICompilerServiceProvider?>? waiter;

                lock ( this._waiters )
                {
                    if ( this._waiters.TryGetValue( provider.Version, out waiter ) )
                    {
                        this._waiters.Remove( provider.Version );
                    }
                }

                waiter?.TrySetResult( provider );

                foreach ( var action in this.Snapshot( this._registeredActions ) )
                {
                    action( provider );
                }
            }

            private Action<ICompilerServiceProvider>[] Snapshot( List<Action<ICompilerServiceProvider>> actions )
            {
                lock ( actions )
                {
                    return actions.ToArray();
                }
            }
        }
    }

    /// <summary>Tells whether the user is editing compile-time code, during which the analysis is paused.</summary>
    public interface ICompileTimeEditingStatusService : ICompilerService
    {
        event Action<bool> IsEditingChanged;

        Task OnEditingCompletedAsync( CancellationToken cancellationToken );

        Task OnUserInterfaceAttachedAsync( CancellationToken cancellationToken );
    }
}

namespace Metalama.Framework.DesignTime.Contracts.Diagnostics
{
    using Metalama.Framework.DesignTime.Contracts.EntryPoint;

    public interface IDiagnosticData
    {
        string? FilePath { get; }

        /// <summary>Zero-based.</summary>
        int StartLine { get; }
    }

    /// <summary>The errors in the compile-time code of a project, which pause the analysis.</summary>
    public interface ICompileTimeErrorStatusService : ICompilerService
    {
        event Action CompileTimeErrorsChanged;

        IEnumerable<IDiagnosticData> CompileTimeErrors { get; }
    }
}

namespace Metalama.Framework.DesignTime.Contracts.AspectExplorer
{
    using Metalama.Framework.DesignTime.Contracts.EntryPoint;

    public enum AspectExplorerDeclarationKind
    {
        None,

        /// <summary>The return value of the method that is the target declaration.</summary>
        Return
    }

    public interface IAspectExplorerAspectTransformation
    {
        ISymbol TargetDeclaration { get; }

        AspectExplorerDeclarationKind TargetDeclarationKind { get; }

        string Description { get; }

        ISymbol? TransformedDeclaration { get; }

        /// <summary>The file that holds the transformed declaration.</summary>
        string? FilePath { get; }
    }

    public interface IAspectExplorerAspectInstance
    {
        ISymbol TargetDeclaration { get; }

        AspectExplorerDeclarationKind TargetDeclarationKind { get; }

        IAspectExplorerAspectTransformation[] Transformations { get; }
    }

    /// <summary>A transformation as the first version of the contract describes it.</summary>
    public sealed record AspectExplorerAspectTransformation( ISymbol TargetDeclaration, AspectExplorerDeclarationKind TargetDeclarationKind, string Description );

    /// <summary>An aspect instance as the first version of the contract describes it.</summary>
    public sealed record AspectExplorerAspectInstance(
        ISymbol TargetDeclaration,
        AspectExplorerDeclarationKind TargetDeclarationKind,
        AspectExplorerAspectTransformation[] Transformations );

    /// <summary>The aspect classes and instances of a project. Results are written to the one-slot array given by the caller.</summary>
    public interface IAspectDatabaseService : ICompilerService
    {
        /// <summary>The argument is the name of the assembly whose aspect classes changed.</summary>
        event Action<string?> AspectClassesChanged;

        event Action<string?> AspectInstancesChanged;

        Task<IEnumerable<INamedTypeSymbol>> GetAspectClassesAsync( Compilation compilation, CancellationToken cancellationToken );

        Task GetAspectInstancesAsync( Compilation compilation, INamedTypeSymbol aspectClass, IEnumerable<AspectExplorerAspectInstance>[] result, CancellationToken cancellationToken );
    }

    /// <summary>The second version of the aspect database, whose transformations tell the declaration and file they produced.</summary>
    public interface IAspectDatabaseService2 : IAspectDatabaseService
    {
        Task GetAspectInstancesAsync( Compilation compilation, INamedTypeSymbol aspectClass, IEnumerable<IAspectExplorerAspectInstance>[] result, CancellationToken cancellationToken );
    }
}

namespace Metalama.Framework.DesignTime.Contracts.CodeLens
{
    using Metalama.Framework.DesignTime.Contracts.EntryPoint;

    public interface ICodeLensSummary
    {
        string Description { get; }

        string? TooltipText { get; }
    }

    public interface ICodeLensDetails
    {
    }

    public interface ICodeLensDetailsHeader
    {
        string UniqueName { get; }

        string DisplayName { get; }

        bool IsVisible { get; }

        double Width { get; }
    }

    public interface ICodeLensDetailsField
    {
        string Text { get; }
    }

    public interface ICodeLensDetailsEntry
    {
        IReadOnlyList<ICodeLensDetailsField> Fields { get; }

        string? Tooltip { get; }
    }

    public interface ICodeLensDetailsTable : ICodeLensDetails
    {
        IReadOnlyList<ICodeLensDetailsHeader> Headers { get; }

        IReadOnlyList<ICodeLensDetailsEntry> Entries { get; }
    }

    /// <summary>The CodeLens content of a declaration. Results are written to the one-slot array given by the caller.</summary>
    public interface ICodeLensService : ICompilerService
    {
        Task GetCodeLensSummaryAsync( Compilation compilation, ISymbol symbol, ICodeLensSummary?[] result, CancellationToken cancellationToken );

        Task GetCodeLensDetailsAsync( Compilation compilation, ISymbol symbol, ICodeLensDetails?[] result, CancellationToken cancellationToken );
    }
}

namespace Metalama.Framework.DesignTime.Contracts.ServiceHub
{
    using Metalama.Framework.DesignTime.Contracts.EntryPoint;

    /// <summary>The pipe of the notification hub of a compiler, and its version.</summary>
    public sealed record ServiceHubInfo( string PipeName, Version Version );

    public interface IServiceHubLocator : ICompilerService
    {
        ServiceHubInfo ServiceHubInfo { get; }
    }
}

namespace Metalama.Framework.DesignTime.Contracts.Preview
{
    using Metalama.Framework.DesignTime.Contracts.EntryPoint;

    public interface IPreviewTransformationResult
    {
        bool IsSuccessful { get; }

        SyntaxTree? TransformedSyntaxTree { get; }

        string[]? ErrorMessages { get; }
    }

    public interface ITransformationPreviewService : ICompilerService
    {
        Task<IPreviewTransformationResult> PreviewTransformationAsync( Document document, CancellationToken cancellationToken );
    }

    public interface ITransformationPreviewService2 : ITransformationPreviewService
    {
        /// <summary>Previews a file that the compiler generates for the project.</summary>
        Task<IPreviewTransformationResult> PreviewGeneratedFileAsync( Project project, string filePath, CancellationToken cancellationToken );
    }
}

namespace Metalama.Framework.DesignTime.Contracts.Classification
{
    using Metalama.Framework.DesignTime.Contracts.EntryPoint;
    using Microsoft.CodeAnalysis.Text;

    public enum DesignTimeTextSpanClassification
    {
        /// <summary>Run-time code.</summary>
        Default,
        Dynamic,
        TemplateKeyword,
        CompileTimeVariable,
        CompileTime
    }

    public readonly struct DesignTimeClassifiedTextSpan
    {
        public DesignTimeClassifiedTextSpan( TextSpan span, DesignTimeTextSpanClassification classification )
        {
            this.Span = span;
            this.Classification = classification;
        }

        public TextSpan Span { get; }

        public DesignTimeTextSpanClassification Classification { get; }
    }

    public interface IDesignTimeClassifiedTextCollection
    {
        IEnumerable<DesignTimeClassifiedTextSpan> GetClassifiedTextSpans();
    }

    /// <summary>Classifies the compile-time parts of a document.</summary>
    public interface IClassificationService : ICompilerService
    {
        /// <summary>A syntax-only check that tells whether the semantic classification is worth its cost.</summary>
        bool ContainsCompileTimeCode( SyntaxNode syntaxRoot );

        IDesignTimeClassifiedTextCollection GetClassifiedTextSpans( SemanticModel model, AnalyzerConfigOptionsProvider analyzerConfigOptionsProvider, CancellationToken cancellationToken );
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}
