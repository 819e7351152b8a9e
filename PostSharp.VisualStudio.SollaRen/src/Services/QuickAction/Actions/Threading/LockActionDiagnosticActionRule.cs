/*
 * Defines two quick-action rules for the threading package, each exported as a shared
 * IQuickActionRule. The first reports THR016 for instance methods whose declaring type carries
 * ReaderWriterSynchronizedAttribute and that pass a boundary-member filter, and it offers actions
 * that add a Reader or Writer attribute. The second offers one action per threading model
 * attribute, plus an apply action; each model action's instances are
 * AggregatableClientActionInstance objects built from that action and the context.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Threading
{
    /// <summary>
    /// Rule reporting an informational diagnostic for a method of a [ReaderWriterSynchronized]
    /// class that carries no [Reader] or [Writer] attribute.
    /// </summary>
    [Immutable]
    [System.Composition.Export( typeof(IQuickActionRule) )]
    [System.Composition.Shared]
    [OwnExport( typeof(IQuickActionRule) )]
    sealed class LockActionDiagnosticActionRule : CustomAttributeQuickActionRule, IQuickActionDiagnostic
    {
        /// <summary>
        /// A method of a [ReaderWriterSynchronized] class that can be invoked from outside the object.
        /// </summary>
        public LockActionDiagnosticActionRule()
            : base( MulticastTargets.Method, MulticastAttributes.Instance, PostSharpPackages.Threading40Package )
        {
            // Checks the type that declares the method, not the method itself, for the fully
            // qualified ReaderWriterSynchronizedAttribute name.
            this.AddFilter( new DeclaringTypeFilter( true, new CustomAttributeFilter( "PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute" ) ) );
            this.AddFilter( new BoundaryMemberFilter() );
            // LockAction turns "Reader" into the attribute name
            // "PostSharp.Patterns.Threading.ReaderAttribute", and "Writer" into WriterAttribute in
            // the same way.
            this.AddAction( new LockAction( "Reader", "Take a read lock" ) );
            this.AddAction( new LockAction( "Writer", "Take a write lock" ) );
        }
      
        /// <summary>
        /// Info severity, so the diagnostic is reported at the informational level rather than as a
        /// warning or an error.
        /// </summary>
        public SeverityType Severity => SeverityType.Info;

        public string Id => "THR016";

        public string Title => "Missing [Reader] or [Writer] custom attribute on field of [ReaderWriterSynchronized] class.";

        /// <summary>
        /// Placeholder {0} takes the method's display name and {1} its declaring type's, in the
        /// order GetMessageArguments returns them.
        /// </summary>
        public string MessageFormat => "Method {0} must be annotated with [Reader] or [Writer] custom attribute (or another attribute of the same family) because the class {1} has the [ReaderWriterSynchronized] aspect and the method can be invoked from outside the object.";

        /// <summary>
        /// Both values are read from the code element that the quick-action context is currently
        /// inspecting.
        /// </summary>
        public object[] GetMessageArguments(QuickActionContext context)
        {
            // The array order must match the placeholders in MessageFormat.
            return new object[]
            {
                context.CodeElement.DisplayName,
                context.CodeElement.DeclaringTypeDisplayName
            };
        }

        /// <summary>
        /// Passes the caption and the full attribute name to the base class and overrides nothing,
        /// so its instances come from the base CustomAttributeQuickAction.
        /// </summary>
        [Immutable]
        private class LockAction : CustomAttributeQuickAction
        {
            public LockAction( string lockKind, string caption ) : base( caption, $"PostSharp.Patterns.Threading.{lockKind}Attribute" ) { }
            
        }
    }
    

    /// <summary>
    /// Rule built on the aggregatable-attribute diagnostic base and tied to the Threading package;
    /// it adds no filters of its own here.
    /// </summary>
    [Immutable]
    [System.Composition.Export( typeof(IQuickActionRule) )]
    [System.Composition.Shared]
    [OwnExport( typeof(IQuickActionRule) )]
    sealed class ThreadingModelActionDiagnosticActionRule : AggregatableAttributeQuickActionDiagnosticActionRule
    {
        public ThreadingModelActionDiagnosticActionRule() : base( PostSharpPackages.Threading40Package )
        {
            // Each model name becomes an attribute name under PostSharp.Patterns.Threading, and
            // the captions are passed as given.
            this.AddAction( new ThreadingModelAction( "ThreadAffine", "Thread affine: use the object from one thread" ) );
            this.AddAction( new ThreadingModelAction( "Synchronized", "Synchronized: one thread at a time" ) );
            this.AddAction( new ThreadingModelAction( "ReaderWriterSynchronized", "Reader-writer synchronized: concurrent reads, exclusive writes" ) );
            this.AddAction( new ThreadingModelAction( "Actor", "Actor: queue the calls" ) );
            this.AddAction( new ThreadingModelAction( "Immutable", "Immutable: no change after construction" ) );
            this.AddAction( new ThreadingModelAction( "Freezable", "Freezable: no change once frozen" ) );
            // Added after the six attribute actions; its construction takes no model name or
            // caption.
            this.AddAction( new ApplyThreadingModelAction() );
        }

        [Immutable]
        private sealed class ThreadingModelAction : CustomAttributeQuickAction
        {
            /// <summary>
            /// For example, "ThreadAffine" becomes
            /// "PostSharp.Patterns.Threading.ThreadAffineAttribute".
            /// </summary>
            public ThreadingModelAction( string model, string caption ) : base( caption, $"PostSharp.Patterns.Threading.{model}Attribute" ) { }
            /// <summary>
            /// Always returns an AggregatableClientActionInstance for this action and context,
            /// already completed and wrapped as a ValueTask.
            /// </summary>
            public override ValueTask<IQuickActionInstance> CreateInstanceAsync(QuickActionContext context, CancellationToken cancellationToken)
            {
                // Nothing is awaited here, so the instance is created synchronously before it is
                // wrapped.
                return new AggregatableClientActionInstance(this, context).ToValueTask<IQuickActionInstance>();
            }
        }
    }
}
