/*
 * Makes calls to a method run on the Visual Studio main thread, in the mode given to the
 * constructor. At build time CompileTimeValidate accepts a method if it is static, public or
 * internal, an explicit interface implementation, a qualifying protected override, or marked
 * [EntryPoint]; otherwise it reports an error. At run time OnInvoke handles plain calls and
 * OnInvokeAsync async ones; both run the body inline when already on the main thread, except in
 * OnIdle mode. The nested DispatchOnResumeAspect switches an async method back to the main thread
 * whenever it resumes elsewhere.
 */
using JetBrains.Annotations;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Patterns;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Settings.ErrorHandling;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.Threading;

[MulticastAttributeUsage( Inheritance = MulticastInheritance.Strict )]
[MethodInterceptionAspectConfiguration( SerializerType = typeof( MsilAspectSerializer ) )]
[AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Validation )]
[AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Threading )]
[AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.DataBinding )]
[ProvideAspectRole( "ThreadDispatching" )]
[LinesOfCodeAvoided( 1 )]
public sealed class DispatchToVsThreadAttribute : MethodInterceptionAspect
{
    /// <summary>
    /// Fixed at construction. OnInvoke throws AssertionFailedException for a value outside the
    /// three handled modes, while OnInvokeAsync skips the call for such a value.
    /// </summary>
    private readonly DispatchToVsThreadMode _mode;

    public DispatchToVsThreadAttribute(DispatchToVsThreadMode mode = DispatchToVsThreadMode.Default)
    {
        _mode = mode;
    }

    /// <summary>
    /// Explicit interface implementations are compiled with dotted names such as "IFoo.Bar". Names
    /// starting with '&lt;' are compiler-generated, for example lambdas, and are excluded even if
    /// they contain a dot.
    /// </summary>
    private static bool IsInterfaceMethod( MethodInfo methodInfo )
        => methodInfo.Name[0] != '<' && methodInfo.Name.Contains( "." );

    /// <summary>
    /// Matches an exact interface, or any constructed form of an open generic such as IList&lt;&gt;
    /// (for example IList&lt;int&gt;). GetInterfaces also returns interfaces inherited from base
    /// types.
    /// </summary>
    private static bool ImplementsInterface( Type type, Type interfaceType )
    {
        foreach ( var implementedInterface in type.GetInterfaces() )
        {
            if ( implementedInterface == interfaceType )
            {
                return true;
            }

            // Check if interface type is generic and matches the generic type definition of the implemented interface
            if ( interfaceType.IsGenericTypeDefinition && implementedInterface.IsGenericType
                                                       && interfaceType == implementedInterface.GetGenericTypeDefinition() )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returning true keeps the aspect on the method; each false return comes with an error
    /// message.
    /// </summary>
    public override bool CompileTimeValidate( MethodBase method )
    {
        // Don't test static methods.
        if ( method.IsStatic )
        {
            return true;
        }

        // Constructors arrive as ConstructorInfo rather than MethodInfo, so they take this path.
        if ( method is not MethodInfo methodInfo )
        {
            Message.Write(
                MessageLocation.Of( method ),
                SeverityType.Error,
                "VSX",
                "[DispatchToVsThread] is applied on {0} which is not a method.",
                method );

            return false;
        }

        // Don't warn about public (or internal/protected OR) nor explicit interface members.
        var repositoryService = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>( true );

        // GetBaseDefinition returns the method itself when it overrides nothing, so the Equals
        // test below is true only for real overrides.
        var overridden = methodInfo.GetBaseDefinition();

        // A protected or private protected virtual method passes only as an override whose base
        // declaring type has no [ThreadAware] aspect and does not implement IThreadAware. For
        // example, overriding a method of a plain base class passes, while overriding one from an
        // IThreadAware base falls through to the [EntryPoint] check.
        if ( methodInfo.IsPublic || methodInfo.IsAssembly || methodInfo.IsFamilyOrAssembly
                                 || ( methodInfo.IsVirtual && ( methodInfo.IsFamily || methodInfo.IsFamilyAndAssembly )
                                                           && !overridden.Equals( methodInfo )
                                                           && !repositoryService.HasAspect( overridden.DeclaringType!, typeof(ThreadAwareAttribute) )
                                                           && !ImplementsInterface( overridden.DeclaringType!, typeof(IThreadAware) ) )
                                 || IsInterfaceMethod( methodInfo ) )
        {
            return true;
        }

        // Private methods, and protected ones that fail the override test, are accepted only when
        // marked [EntryPoint].
        if ( ReflectionSearch.HasCustomAttribute( methodInfo, typeof(EntryPointAttribute), false ) )
        {
            return true;
        }

        Message.Write(
            MessageLocation.Of( methodInfo ),
            SeverityType.Error,
            "VSX",
            "Non-entry point method {0} is decorated with [DispatchToVsThread]. Add [EntryPoint] attribute.",
            methodInfo );

        return false;
    }

    [AdviceOptimization( AdviceOptimizations.ProceedInvoke )]
    public override void OnInvoke( MethodInterceptionArgs args )
    {
        // ThreadHelper.CheckAccess is true on the main thread, so the Synchronous and Default
        // modes call straight through there without any switch.
        switch ( _mode )
        {
            case DispatchToVsThreadMode.Synchronous:
                if (ThreadHelper.CheckAccess())
                {
                    args.Proceed();
                }
                else
                {
                    // JoinableTaskFactory.Run blocks the background caller until the body has run
                    // on the main thread, and exceptions from the body propagate back to that
                    // caller. If Settings.ApplicationClosingCancellation is cancelled, the switch
                    // is abandoned with a cancellation exception.
                    ThreadHelper.JoinableTaskFactory.Run(async () =>
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(
                            Settings.ApplicationClosingCancellation.Token );
                        args.Proceed();
                    });
                }
                break;

            case DispatchToVsThreadMode.Default:
                if ( ThreadHelper.CheckAccess() )
                {
                    args.Proceed();
                }
                else
                {
                    // RunAsync is not awaited, so the caller returns before the body runs and
                    // cannot see its result. The body's exceptions cannot reach the caller, so
                    // they go to ExceptionHandler.
                    ThreadHelper.JoinableTaskFactory.RunAsync( async () =>
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(
                            Settings.ApplicationClosingCancellation.Token );

                        try
                        {
                            args.Proceed();
                        }
                        catch ( Exception ex )
                        {
                            ExceptionHandler.OnException( ex );
                        }
                    } );
                }
                break;

            case DispatchToVsThreadMode.OnIdle:
                // SuppressRelevance detaches the new task from any joinable task the caller is in.
                // A caller waiting through Run therefore does not also wait for this deferred
                // work.
                using ( ThreadHelper.JoinableTaskFactory.Context.SuppressRelevance() )
                {
                    // The work is queued at Visual Studio's background priority for the main
                    // thread. Task.Yield makes the body always run later, even when the caller is
                    // already on the main thread.
                    _ = ThreadHelper.JoinableTaskFactory.RunAsync(
                        VsTaskRunContext.UIThreadBackgroundPriority, async () =>
                        {
                            await Task.Yield();
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(
                                Settings.ApplicationClosingCancellation.Token );

                            try
                            {
                                args.Proceed();
                            }
                            catch ( Exception ex )
                            {
                                ExceptionHandler.OnException( ex );
                            }
                        } );
                }

                break;

            default:
                throw new AssertionFailedException();
        }
    }

    // [DebuggerAspectMethod] is put on OnInvokeAsync (like all other advice) to make it
    // appear in CodeLens as "Aspects$PatternName" instead of "DispatchToVsThreadAttribute$OnInvokeAsync".
    [AdviceOptimization( AdviceOptimizations.ProceedInvoke )]
    public override async Task OnInvokeAsync( MethodInterceptionArgs args )
    {
        // For async methods Synchronous and Default behave alike: the returned task completes only
        // after the body has finished on the main thread, and exceptions flow through that task.
        // Unlike OnInvoke, no cancellation token is passed to the switch.
        switch ( _mode )
        {
            case DispatchToVsThreadMode.Synchronous:
            case DispatchToVsThreadMode.Default:
                if ( ThreadHelper.CheckAccess() )
                {
                    await args.ProceedAsync();
                }
                else
                {
                    await ThreadHelper.JoinableTaskFactory.RunAsync( async () =>
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        await args.ProceedAsync();
                    } );
                }
                break;

            case DispatchToVsThreadMode.OnIdle:
                using ( ThreadHelper.JoinableTaskFactory.Context.SuppressRelevance() )
                {
                    // The task is discarded, so OnInvokeAsync finishes at once and the caller's
                    // task completes before the body runs. The body's failures are sent to
                    // ExceptionHandler.
                    _ = ThreadHelper.JoinableTaskFactory.RunAsync( VsTaskRunContext.UIThreadBackgroundPriority, async () =>
                    {
                        // ReSharper disable once MethodSupportsCancellation
                        await Task.Yield();
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        try
                        {
                            await args.ProceedAsync();
                        }
                        catch ( Exception e )
                        {
                            ExceptionHandler.OnException( e );
                        }
                    } );
                }

                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Advice that runs each time an async method carrying this aspect resumes after an await. It
    /// is ordered after DispatchToVsThreadAttribute.
    /// </summary>
    [ProvideAspectRole( "ThreadDispatching" )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Validation )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Threading )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.DataBinding )]
    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(DispatchToVsThreadAttribute) )]
    [Serializer( typeof(Serializer) )]
    [UsedImplicitly( ImplicitUseTargetFlags.Members | ImplicitUseTargetFlags.WithInheritors | ImplicitUseTargetFlags.Default )]
    public class DispatchOnResumeAspect : IAspect
    {
        public DispatchOnResumeAspect()
        {
        }

        protected DispatchOnResumeAspect( PortableFormatterConstructorContext? context )
        {
        }

        /// <summary>
        /// The aspect has no fields, so serialization writes nothing and CreateInstance builds a
        /// fresh instance through the protected context constructor.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject( object? obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                // DispatchOnResumeAspect is stateless and has no fields
                _ = ( (DispatchOnResumeAspect) obj! );
            }

            public override void DeserializeFields( object? obj, IArgumentsReader initializationArguments )
            {
                // DispatchOnResumeAspect is stateless and has no fields.
                _ = ( (DispatchOnResumeAspect) obj! );
            }

            public override object? CreateInstance( Type type, IArgumentsReader constructorArguments ) => new DispatchOnResumeAspect( (PortableFormatterConstructorContext?) null );
        }

        // [DebuggerAspectMethod] is put on OnAsyncMethodResume (like all other advice) to make it
        // appear in CodeLens as "Aspects$PatternName" instead of "DispatchOnResumeAspect$OnAsyncMethodResume".
        [OnMethodResumeAdvice]
        [SelfPointcut]
        [AdviceOptimization(
            AdviceOptimizations.ProceedInstanceMembers | AdviceOptimizations.ProceedGetValue | AdviceOptimizations.ProceedSetValue |
            AdviceOptimizations.ProceedLocationEvent
            | AdviceOptimizations.ProceedEvent | AdviceOptimizations.ProceedCallConstructor | AdviceOptimizations.ProceedCallMethod |
            AdviceOptimizations.WovenProceedMethodGroup
            | AdviceOptimizations.RuntimeProceedMethodGroup )]
        public void OnAsyncMethodResume( [FlowBehavior] ref FlowBehavior flowBehavior, [Awaiter] ref JoinableTaskFactory.MainThreadAwaiter awaiter )
        {
            // On a resume off the main thread, the advice sets FlowBehavior.Yield and supplies a
            // main-thread awaiter, so the method awaits that switch before continuing. On the main
            // thread both values are left unchanged and the method continues in place.
            if ( !ThreadHelper.CheckAccess() )
            {
                flowBehavior = FlowBehavior.Yield;
                awaiter = ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync().GetAwaiter();
            }
        }
    }
}
