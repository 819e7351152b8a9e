namespace PostSharp.VisualStudio.Abstractions.Threading {
    using Microsoft.VisualStudio.Shell;
    using PostSharp.Aspects;
    using PostSharp.Aspects.Configuration;
    using PostSharp.Aspects.Dependencies;
    using PostSharp.Aspects.Serialization;
    using PostSharp.Settings.ErrorHandling;
    using PostSharp.Settings.Profiling;
    using System;

    /// <summary>
    /// Aspect check that the code is invoked on the GUI thread.
    /// </summary>

    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( ProfileAttribute ) )]
    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( ExceptionHandlerAttribute ) )]
    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, typeof( PostSharp.Settings.Profiling.MainThreadPerformanceMonitorAspect ) )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, "Validation" )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, "Threading" )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, "DataBinding" )]
    [OnMethodBoundaryAspectConfiguration( SerializerType = typeof( MsilAspectSerializer ) )]
    [LinesOfCodeAvoided( 1 )]

    public sealed class RequireGuiThreadAttribute : OnMethodBoundaryAspect {
        /// <summary>
        /// Shared by entry and resume so both paths apply the same rule; a call off the GUI thread
        /// fails with InvalidOperationException before any of the method body runs.
        /// </summary>
        private static void CheckAccess() {
            if ( !ThreadHelper.CheckAccess() ) {
                throw new InvalidOperationException( "This method must be invoked from the GUI thread." );
            }
        }

        /// <summary>
        /// Method invoked before the target method body.
        /// </summary>
        /// <param name="args">Method execution context.</param>
        public override void OnEntry( MethodExecutionArgs args ) {
            // Runs after validation and threading aspects and before data binding, so a thread
            // switch made by a threading aspect is already in effect here.
            CheckAccess();
        }

        /// <summary>
        /// Method invoked after an invocation of an <c>iterator</c> target method.
        /// </summary>
        /// <param name="args">Method execution context.</param>
        public override void OnResume( MethodExecutionArgs args ) {
            // For iterator and async methods the body can resume on a different thread than the
            // one that entered, so checking only on entry would miss a continuation that runs off
            // the GUI thread.
            CheckAccess();
        }
    }
}
