/*
 * Aspect that, for each constructed instance, starts its asynchronous initialization and, at build
 * time, rejects directly constructible types. The woven advice casts the instance to
 * AsyncInitializedObject and calls BeginInitialize with the application-closing token. At build
 * time, CompileTimeValidate checks every type the aspect reaches and fails with error MY017 when a
 * non-exempt type has a public or internal constructor. The serializer recreates the aspect
 * through the protected constructor and carries no fields.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.Settings.Profiling;
using PostSharp.VisualStudio.Abstractions.Threading;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    /// <summary>
    /// Initialization is started when the instance is constructed, ahead of the threading,
    /// validation and other role aspects. Strict inheritance applies it to derived types too.
    /// </summary>
    [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, typeof(ProfileAttribute))]
    [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, typeof(RequireGuiThreadAttribute))]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "Threading")]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "ThreadDispatching")]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "Validation")]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "DataBinding")]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "ExceptionHandling")]
    [MulticastAttributeUsage(Inheritance = MulticastInheritance.Strict)]
    [Serializer(typeof(Serializer))]
    public class AsyncInitializedObjectAspect : InstanceLevelAspect
    {
        public AsyncInitializedObjectAspect() { }

        /// <summary>
        /// Serialization constructor; the context is unused, so CreateInstance can pass null.
        /// </summary>
        protected AsyncInitializedObjectAspect(PortableFormatterConstructorContext context) { }

        /// <summary>
        /// The target must derive from AsyncInitializedObject, or the cast throws after
        /// construction. Only the call to BeginInitialize runs here, so the constructor returns
        /// without waiting for initialization to finish.
        /// </summary>
        [OnInstanceConstructedAdvice(LinesOfCodeAvoided = 0)]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.AllExceptLast)]
        public void OnInstanceConstructed() => ((AsyncInitializedObject)this.Instance).BeginInitialize(ApplicationClosingCancellation.Token);

        /// <summary>
        /// Returning false makes PostSharp skip the aspect on this type, alongside the MY017 error.
        /// For example, a public top-level class with an internal constructor and no export or
        /// SafeAsyncInitializedObject attribute fails, while a private nested class with the same
        /// constructor passes.
        /// </summary>
        public override bool CompileTimeValidate(Type type)
        {
            // Types that are exported or marked SafeAsyncInitializedObject, and non-public nested
            // types, are exempt from the constructor rule.
            if (!type.IsDefined(typeof(ExportAttribute))
                && !type.IsDefined(typeof(OwnExportAttribute))
                && !type.IsDefined(typeof(SafeAsyncInitializedObjectAttribute))
                && (type?.IsNested != true || type!.IsNestedPublic))
            {
                if (HasPublicConstructor(type))
                {
                    Message.Write(type, SeverityType.Error, "MY017",
                        $"{type} cannot contain a public or internal constructor because it is an {nameof(AsyncInitializedObjectAspect)}. Use an async factory method.");

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Internal constructors count as public here; ones marked Protected are allowed.
        /// </summary>
        private static bool HasPublicConstructor(Type type)
        {
            // NonPublic is included so that internal constructors are found at all. Private and
            // protected constructors are neither IsPublic nor IsAssembly. A protected internal
            // constructor reports IsFamilyOrAssembly rather than IsAssembly, so none of these
            // three is flagged.
            return type
                   .GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                   .Any(c => (c.IsPublic || c.IsAssembly) && !c.IsDefined(typeof(ProtectedAttribute)));
        }

        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer()
            {

            }

            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                // The aspect has no state, so the serializer writes nothing and creates a fresh
                // instance on read.
                return new AsyncInitializedObjectAspect(null);
            }
        }
    }
}
