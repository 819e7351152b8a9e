// Stand-in for the aspect framework's advice, dependency, configuration and internal marker attributes.
// They only mark code for the weaver, which is not rebuilt; they carry their values and nothing more.
using System;

namespace PostSharp.Aspects.Advices
{
    [Flags]
    public enum AdviceOptimizations
    {
        None = 0, ProceedInvoke = 1, ProceedInstanceMembers = 2, ProceedGetValue = 4, ProceedSetValue = 8, ProceedLocationEvent = 16,
        ProceedEvent = 32, ProceedCallConstructor = 64, ProceedCallMethod = 128, WovenProceedMethodGroup = 256, RuntimeProceedMethodGroup = 512,
        ProceedInvokeHandler = 1024, ProceedAddHandler = 2048, ProceedRemoveHandler = 4096
    }

    [Flags]
    public enum LocationInterceptionAdviceOptimizations { None = 0, IgnoreGetValue = 1, IgnoreSetValue = 2, AllOptimizations = 3 }

    public enum AspectInitializationReason { ConstructorInvocation, DeserializationWithoutConstructor, CloneWithoutConstructor, Constructor = ConstructorInvocation, Clone = CloneWithoutConstructor, Regular = ConstructorInvocation, CopyConstructor = CloneWithoutConstructor, DeserializationConstructor = DeserializationWithoutConstructor }

    public abstract class Advice : Attribute
    {
        public int LinesOfCodeAvoided { get; set; }

        public string? Master { get; set; }
    }

    public sealed class OnMethodResumeAdviceAttribute : Advice { }

    public sealed class OnLocationGetValueAdviceAttribute : Advice { }

    public sealed class OnLocationSetValueAdviceAttribute : Advice { }

    public sealed class OnInstanceConstructedAdviceAttribute : Advice { }

    public sealed class OnMethodEntryAdviceAttribute : Advice { }

    public sealed class OnMethodExitAdviceAttribute : Advice { }

    public sealed class OnMethodSuccessAdviceAttribute : Advice { }

    public sealed class OnMethodExceptionAdviceAttribute : Advice { }

    public sealed class OnMethodInvokeAdviceAttribute : Advice { }

    [AttributeUsage( AttributeTargets.Method )]
    public sealed class SelfPointcutAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Method )]
    public sealed class MethodPointcutAttribute : Attribute
    {
        public MethodPointcutAttribute( string methodName ) => this.MethodName = methodName;

        public string MethodName { get; }
    }

    [AttributeUsage( AttributeTargets.Method )]
    public sealed class MulticastPointcutAttribute : Attribute
    {
        public Extensibility.MulticastTargets Targets { get; set; }

        public string? MemberName { get; set; }
    }

    [AttributeUsage( AttributeTargets.Method, AllowMultiple = true )]
    public sealed class AdviceOptimizationAttribute : Attribute
    {
        public AdviceOptimizationAttribute( AdviceOptimizations optimizations ) => this.Optimizations = optimizations;

        public AdviceOptimizations Optimizations { get; }
    }

    [AttributeUsage( AttributeTargets.Method )]
    public sealed class LocationInterceptionAdviceOptimizationAttribute : Attribute
    {
        public LocationInterceptionAdviceOptimizationAttribute( LocationInterceptionAdviceOptimizations optimizations ) => this.Optimizations = optimizations;

        public LocationInterceptionAdviceOptimizations Optimizations { get; }
    }

    [AttributeUsage( AttributeTargets.Parameter )]
    public sealed class ThisAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Parameter )]
    public sealed class BindingAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Parameter )]
    public sealed class LocationValueAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Parameter )]
    public sealed class FlowBehaviorAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Parameter )]
    public sealed class AwaiterAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Parameter )]
    public sealed class ArgumentAttribute : Attribute
    {
        public ArgumentAttribute( int index ) => this.Index = index;

        public int Index { get; }
    }
}

namespace PostSharp.Aspects.Dependencies
{
    public enum AspectDependencyAction { None, Order, Require, Conflict, Commute }

    public enum AspectDependencyPosition { Any, Before, After }

    public static class StandardRoles
    {
        public const string Validation = "Validation";
        public const string Threading = "Threading";
        public const string DataBinding = "DataBinding";
        public const string ExceptionHandling = "ExceptionHandling";
        public const string Tracing = "Tracing";
        public const string Caching = "Caching";
        public const string Security = "Security";
        public const string Persistence = "Persistence";
        public const string TransactionHandling = "TransactionHandling";
        public const string PerformanceInstrumentation = "PerformanceInstrumentation";
        public const string EventBroker = "EventBroker";
    }

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true )]
    public abstract class AspectDependencyAttribute : Attribute
    {
        protected AspectDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position )
        {
            this.Action = action;
            this.Position = position;
        }

        public AspectDependencyAction Action { get; }

        public AspectDependencyPosition Position { get; }
    }

    public sealed class AspectRoleDependencyAttribute : AspectDependencyAttribute
    {
        public AspectRoleDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position, string role ) : base( action, position ) => this.Role = role;

        public string Role { get; }
    }

    public sealed class AspectTypeDependencyAttribute : AspectDependencyAttribute
    {
        public AspectTypeDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position, Type aspectType ) : base( action, position ) => this.AspectType = aspectType;

        public Type AspectType { get; }
    }

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true )]
    public sealed class ProvideAspectRoleAttribute : Attribute
    {
        public ProvideAspectRoleAttribute( string role ) => this.Role = role;

        public string Role { get; }
    }
}

namespace PostSharp.Aspects.Configuration
{
    public abstract class AspectConfigurationAttribute : Attribute
    {
        public Type? SerializerType { get; set; }
    }

    [AttributeUsage( AttributeTargets.Class )]
    public sealed class MethodInterceptionAspectConfigurationAttribute : AspectConfigurationAttribute { }

    [AttributeUsage( AttributeTargets.Class )]
    public sealed class OnMethodBoundaryAspectConfigurationAttribute : AspectConfigurationAttribute { }

    [AttributeUsage( AttributeTargets.Class )]
    public sealed class OnExceptionAspectConfigurationAttribute : AspectConfigurationAttribute { }
}

namespace PostSharp.Aspects.Serialization
{
    /// <summary>Marks aspects that the weaver serializes as construction code.</summary>
    public sealed class MsilAspectSerializer
    {
    }
}

namespace PostSharp.Aspects.Internals
{
    public enum DebuggerStepOverAspectBehavior { Default, AllExceptLast, All, None }

    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property )]
    public sealed class DebuggerAspectMethodAttribute : Attribute
    {
        public DebuggerAspectMethodAttribute() { }

        public DebuggerAspectMethodAttribute( DebuggerStepOverAspectBehavior behavior ) => this.Behavior = behavior;

        public DebuggerStepOverAspectBehavior Behavior { get; }
    }

    [AttributeUsage( AttributeTargets.All )]
    public sealed class DebuggerAspectGeneratedCodeAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct )]
    public sealed class HasOnInstanceConstructedAttribute : Attribute { }
}

namespace PostSharp.Aspects
{
    /// <summary>Marks a static method that the weaver calls when the module loads, in the given order.</summary>
    [AttributeUsage( AttributeTargets.Method )]
    public sealed class ModuleInitializerAttribute : Attribute
    {
        /// <summary>
        /// Nothing in this program calls methods marked with this attribute; under PostSharp the
        /// weaver calls them as the module loads.
        /// </summary>
        public ModuleInitializerAttribute( int order ) => this.Order = order;

        public int Order { get; }
    }
}
