using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.InfoBars;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Abstractions.Model.InfoBars
{
    public enum InfoBarIcon
    {
        Error,
        Warning
    }
}

namespace PostSharp.VisualStudio.Abstractions.Services
{
    /// <summary>
    /// Whether the user may use the extension's features: a licence of an aspect framework, or a licensed
    /// project in the solution.
    /// </summary>
    public interface ILicensingService : INotifyPropertyChanged
    {
        bool IsLicensed { get; }

        bool IsEvaluationOpen { get; }

        ValueTask<bool> IsWorkspaceLicensedAsync( CancellationToken cancellationToken );

        /// <summary>Returns whether the features are licensed, and tells the user how to license them when not.</summary>
        Task<bool> CheckLicenseAsync( CancellationToken cancellationToken = default );
    }

    public enum ContextMenuId
    {
        AspectNode,
        AspectEffectNode,
        About
    }

    /// <summary>
    /// Shows the tool windows of the extension.
    /// </summary>
    public interface IToolWindowManager
    {
        Task ShowToolWindowAsync<T>() where T : Microsoft.VisualStudio.Shell.ToolWindowPane;
    }

    /// <summary>
    /// Asks the IDE to show its own user interface.
    /// </summary>
    public interface IIdeService
    {
        ValueTask ShowContextMenuAsync( ContextMenuId contextMenuId, System.Windows.Point position, CancellationToken cancellationToken );

        void ShowOptionPage( Type type );
    }

    /// <summary>
    /// Whether the solution model is being refreshed, and why.
    /// </summary>
    public interface IWorkspaceStatusService : INotifyPropertyChanged
    {
        bool IsRefreshing { get; }

        string? RefreshingReason { get; }

        event EventHandler SolutionUpdated;

        void RegisterSolutionOpeningAction( Action action );
    }

    /// <summary>
    /// Receives the changes of the solution model from its source.
    /// </summary>
    public interface IWorkspaceEventListener
    {
        void OnWorkspaceInitialized( ISolutionInfo solution );

        void OnSolutionOpening();

        void OnSolutionUpdated();

        void SetRefreshing( bool isRefreshing, string? reason );
    }

    /// <summary>
    /// Opens the source of a declaration.
    /// </summary>
    public interface IGoToDeclarationService
    {
        Task<bool> GoToDeclarationAsync( DeclarationInfo declaration, CancellationToken cancellationToken );

        bool IsGoToDeclarationAvailable( DeclarationInfo declaration );

        Task<bool> IsGoToDeclarationAvailableAsync( DeclarationInfo declaration, CancellationToken cancellationToken );
    }

    /// <summary>
    /// Opens a source file at a line and column.
    /// </summary>
    public interface IGoToLocationService
    {
        void GoToLocation( FileLocation location );
    }

    /// <summary>
    /// The part of the IDE's Roslyn workspace that differs between IDE versions.
    /// </summary>
    public interface IVisualStudioWorkspaceService
    {
        Task<bool> TryGoToDefinitionAsync( VisualStudioWorkspace workspace, ISymbol symbol, Project project, CancellationToken cancellationToken );
    }

    /// <summary>
    /// Shows messages in info bars of the IDE's main window, one bar per category.
    /// </summary>
    public interface IInfoBarService
    {
        ValueTask ShowInfoBarAsync( string message, Guid category, CancellationToken cancellationToken, params InfoBarAction[] actions );

        ValueTask ShowInfoBarAsync( string message, Guid category, InfoBarIcon icon, CancellationToken cancellationToken, params InfoBarAction[] actions );

        void CloseInfoBars( Guid category );
    }
}
