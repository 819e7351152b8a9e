using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Threading
{
    /// <summary>
    /// Rule reporting an informational diagnostic for a method of a [ReaderWriterSynchronized]
    /// class that carries no [Reader] or [Writer] attribute.
    /// </summary>
    [Immutable]
    sealed class LockActionDiagnosticActionRule : CustomAttributeQuickActionRule, IQuickActionDiagnostic
    {      
        public SeverityType Severity => SeverityType.Info;

        public string Id => "THR016";

        public string Title => "Missing [Reader] or [Writer] custom attribute on field of [ReaderWriterSynchronized] class.";

        /// <summary>
        /// Placeholder {0} takes the method's display name and {1} its declaring type's, in the
        /// order GetMessageArguments returns them.
        /// </summary>
        public string MessageFormat => "Method {0} must be annotated with [Reader] or [Writer] custom attribute (or another attribute of the same family) because the class {1} has the [ReaderWriterSynchronized] aspect and the method can be invoked from outside the object.";

        public object[] GetMessageArguments(QuickActionContext context)
        {
            // The array order must match the placeholders in MessageFormat.
            return new object[]
            {
                context.CodeElement.DisplayName,
                context.CodeElement.DeclaringTypeDisplayName
            };
        }

        [Immutable]
        private class LockAction : CustomAttributeQuickAction
        {
            
        }
    }
    

    [Immutable]
    sealed class ThreadingModelActionDiagnosticActionRule : AggregatableAttributeQuickActionDiagnosticActionRule
    {
        [Immutable]
        private sealed class ThreadingModelAction : CustomAttributeQuickAction
        {
            /// <summary>
            /// Always returns an AggregatableClientActionInstance for this action and context,
            /// already completed and wrapped as a ValueTask.
            /// </summary>
            public override ValueTask<IQuickActionInstance> CreateInstanceAsync(QuickActionContext context, CancellationToken cancellationToken)
            {
                return new AggregatableClientActionInstance(this, context).ToValueTask<IQuickActionInstance>();
            }
        }
    }
}
