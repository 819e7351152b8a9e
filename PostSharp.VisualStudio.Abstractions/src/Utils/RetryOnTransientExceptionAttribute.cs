/*
 * Intercepts a synchronous or awaited method call and repeats it when it fails with a transient
 * code-model exception. A transient exception is a TransientCodeModelException, or an
 * InvalidOperationException recognised by its message or stack trace. Any other exception passes
 * straight through. Each call keeps its own retry counter, while ShouldCatch and Handle read the
 * two shared properties. When the retries run out, the call either yields ReturnValue or rethrows,
 * depending on ThrowOnFailure.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Patterns.Contracts;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Threading;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    /// <summary>
    /// The aspect is ordered before aspects in the Validation role and before
    /// RequireGuiThreadAttribute, and it is persisted by the nested Serializer.
    /// </summary>
    [LinesOfCodeAvoided(1)]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "Validation")]
    [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, typeof(RequireGuiThreadAttribute))]
    [PostSharp.Serialization.Serializer(typeof(RetryOnTransientExceptionAttribute.Serializer))]
    public class RetryOnTransientExceptionAttribute : MethodInterceptionAspect
    {
        /// <summary>
        /// This allows three retries after the first attempt, so the target method runs at most
        /// four times.
        /// </summary>
        private const int _maxRetries = 3;
        /// <summary>
        /// The method returns this value once all four attempts have failed transiently and
        /// ThrowOnFailure is false.
        /// </summary>
        public object ReturnValue { get; set; }
        /// <summary>
        /// When this is true, the fourth transient failure is not caught and reaches the caller.
        /// </summary>
        public bool ThrowOnFailure { get; set; }

        public RetryOnTransientExceptionAttribute()
        {
        }

        protected RetryOnTransientExceptionAttribute(PostSharp.Serialization.PortableFormatterConstructorContext context)
        {
        }

        /// <summary>
        /// When ThrowOnFailure is true, the filter rejects once the counter reaches 3. Failures
        /// seen at counts 0, 1 and 2 are caught, and the one at count 3 is thrown.
        /// </summary>
        private bool ShouldCatch(Exception e, int retriesCount) => IsTransientException(e) && (!ThrowOnFailure || retriesCount < _maxRetries);

        /// <summary>
        /// The counter is incremented before tracing, so logged attempts start at 1. At count 4,
        /// which is reachable only when ThrowOnFailure is false, ReturnValue becomes the result.
        /// </summary>
        private void Handle(Exception e, MethodInterceptionArgs args, ref int retriesCounter)
        {
            retriesCounter++;
            TraceUtility.TraceWarning("Exception during attempt {0} of calling method {1}.{2}: {3}", retriesCounter, args.Method.DeclaringType, args.Method.Name, e);

            if (retriesCounter > _maxRetries)
            {
                args.ReturnValue = ReturnValue;
            }
        }

        public override void OnInvoke(MethodInterceptionArgs args)
        {
            var retriesCounter = 0;
            // The loop ends when the call succeeds, leaving the target's own return value in args,
            // or when the counter passes the limit.
            while (true) {
                try {
                    base.OnInvoke(args);
                    break;
                }
                catch (Exception e) when (ShouldCatch(e, retriesCounter)) {
                    Handle(e, args, ref retriesCounter);
                    // This is the same test as in Handle, so the loop stops exactly when
                    // ReturnValue has been assigned.
                    if (retriesCounter > _maxRetries) {
                        break;
                    }
                    continue;
                }
            }            
        }

        /// <summary>
        /// This mirrors OnInvoke for asynchronous targets, and the filter also applies to
        /// exceptions surfacing from the awaited task.
        /// </summary>
        public override async Task OnInvokeAsync(MethodInterceptionArgs args)
        {
            var retriesCounter = 0;
            while (true) {
                try {
                    await base.OnInvokeAsync(args);
                    break;
                }
                catch (Exception e) when (ShouldCatch(e, retriesCounter)) {
                    Handle(e, args, ref retriesCounter);
                    if (retriesCounter > _maxRetries) {
                        break;
                    }
                    continue;
                }
            }
        }

        private static bool IsTransientException(Exception exception)
        {
            return IsSnapshotOutOfDateException(exception) ||
                   exception is TransientCodeModelException;
        }

        /// <summary>
        /// Only InvalidOperationException qualifies. It must also carry either the exact
        /// snapshot-out-of-date message, compared case-insensitively, or a stack trace containing
        /// one of three Visual Studio C# interop frames.
        /// </summary>
        private static bool IsSnapshotOutOfDateException(Exception exception)
        {
            return exception is InvalidOperationException && (
                       exception.Message.Equals("The snapshot is out of date and can not be used anymore because the type tree has been updated. A new snapshot needs to be acquired.",
                           StringComparison.OrdinalIgnoreCase) ||
                       exception.StackTrace.Contains("Microsoft.VisualStudio.CSharp.Services.Language.Interop.IProject.CreateFileCodeModelThroughProjectRoot") ||
                       exception.StackTrace.Contains("Microsoft.RestrictedUsage.CSharp.Semantics.TypeReferencesInterop.TypeReference_GetDefinitionData") ||
                       exception.StackTrace.Contains("Microsoft.RestrictedUsage.CSharp.Semantics.DefinitionsInterop.TypeDefinition_GetSourceLocations"));
        }

        /// <summary>
        /// The two properties are stored under their compiler-generated backing-field names, scoped
        /// by the attribute's full type name. SerializeObject and DeserializeFields must use the
        /// same names.
        /// </summary>
        public class Serializer : PostSharp.Serialization.ReferenceTypeSerializer
        {
            public override void SerializeObject(
                object instance,
                PostSharp.Serialization.IArgumentsWriter constructorArgumentsWriter,
                PostSharp.Serialization.IArgumentsWriter initializationArgumentsWriter)
            {
                var castedInstance = (RetryOnTransientExceptionAttribute) instance;
                initializationArgumentsWriter.SetValue("<ReturnValue>k__BackingField", castedInstance.ReturnValue, 
                    "PostSharp.VisualStudio.Abstractions.Utils.RetryOnTransientExceptionAttribute");
                initializationArgumentsWriter.SetValue("<ThrowOnFailure>k__BackingField", castedInstance.ThrowOnFailure,
                    "PostSharp.VisualStudio.Abstractions.Utils.RetryOnTransientExceptionAttribute");
            }

            public override void DeserializeFields(object obj, PostSharp.Serialization.IArgumentsReader initializationArguments)
            {
                var castedInstance = (RetryOnTransientExceptionAttribute) obj;
                 castedInstance.ReturnValue = initializationArguments.GetValue<object>("<ReturnValue>k__BackingField", 
                     "PostSharp.VisualStudio.Abstractions.Utils.RetryOnTransientExceptionAttribute");
                 castedInstance.ThrowOnFailure = initializationArguments.GetValue<bool>("<ThrowOnFailure>k__BackingField", 
                     "PostSharp.VisualStudio.Abstractions.Utils.RetryOnTransientExceptionAttribute");
            }
            
            /// <summary>
            /// The constructor arguments are ignored and an empty instance is built through the
            /// protected constructor. DeserializeFields then fills in its properties.
            /// </summary>
            public override object CreateInstance(Type type, PostSharp.Serialization.IArgumentsReader constructorArguments)
            {
                return
                    new RetryOnTransientExceptionAttribute((global::PostSharp.Serialization.PortableFormatterConstructorContext) null);
            }
        }
    }
}
