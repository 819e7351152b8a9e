namespace PostSharp.VisualStudio.Abstractions.Services.Build
{
    /// <summary>
    /// Receives the changes of the IDE's projects.
    /// </summary>
    public interface IDteProjectEventsListener
    {
        void OnDteProjectChanged( EnvDTE.Project dteProject );

        void OnDteProjectRemoved( EnvDTE.Project dteProject );
    }

    /// <summary>
    /// Receives the changes of the Roslyn projects.
    /// </summary>
    public interface IRoslynProjectEventsListener
    {
        void OnRoslynProjectChanged( Microsoft.CodeAnalysis.Project roslynProject );

        void OnRoslynProjectRemoved( Microsoft.CodeAnalysis.Project roslynProject );
    }

    /// <summary>
    /// Holds the refresh of the solution model back between a change starting and ending.
    /// </summary>
    public sealed class SolutionRefreshPauseCookie
    {
    }

    /// <summary>
    /// What a change of the solution asks the solution model to do.
    /// </summary>
    public enum SolutionRefreshMode
    {
        /// <summary>Refresh at once.</summary>
        RefreshNow,

        /// <summary>Refresh when no more change comes for a while.</summary>
        WaitForDelay,

        /// <summary>Only end the pause.</summary>
        None,

        Full = RefreshNow,
        Deferred = WaitForDelay,
        Light = None
    }

    /// <summary>
    /// Receives the events of the open solution.
    /// </summary>
    public interface ISolutionSourceIncomingEventsListener
    {
        void OnSolutionOpened( bool reset );

        void OnSolutionChanging( SolutionRefreshPauseCookie solutionRefreshPauseCookie );

        void OnSolutionChanged( SolutionRefreshPauseCookie solutionRefreshPauseCookie, SolutionRefreshMode solutionRefreshMode );

        void OnSolutionClosed();

        /// <summary>Makes sure the listener is started, and waits until it is.</summary>
        void ActivateAndWait();
    }
}
