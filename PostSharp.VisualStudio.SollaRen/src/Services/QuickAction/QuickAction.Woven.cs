// The members that the aspect weaver adds to the roots of the woven quick-action classes for their aggregation and
// threading aspects, and the aspect instances it binds to each woven class; the woven rules and actions override
// and call them. Nothing weaves here, so the roots' members do what an object without aspects does.
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    partial class QuickAction
    {
        /// <summary>
        /// Do-nothing hooks that derived classes override; calling one on a class that does not
        /// override it has no effect.
        /// </summary>
        protected virtual void InitializeAspects() { }

        protected virtual void OnInstanceConstructed() { }

        /// <summary>
        /// Hides object.MemberwiseClone with a virtual method that still returns a shallow copy, so
        /// derived classes can change how a clone is made.
        /// </summary>
        protected new virtual object MemberwiseClone() => base.MemberwiseClone();

        protected virtual void OnParentChanged() { }

        protected virtual void OnAncestorChanged( AncestorChangedEventArgs args ) { }

        protected virtual void OnChildAttached( object? child, ChildInfo childInfo ) { }

        protected virtual void OnChildDetached( object? child, ChildInfo childInfo ) { }

        /// <summary>
        /// Returns this object when it is an instance of the requested type, else null; a null type
        /// also gives null, and typeof(object) always gives this.
        /// </summary>
        protected virtual object? QueryInterface( Type? type ) => type != null && type.IsInstanceOfType( this ) ? this : null;

        /// <summary>
        /// Forwards to VisitChildrenCore, which here visits nothing and returns true.
        /// </summary>
        protected virtual bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object? state ) => this.VisitChildrenCore( visitor, options, state );

        protected virtual bool VisitChildrenCore( ChildVisitor visitor, ChildVisitorOptions options, object? state ) => true;

        /// <summary>
        /// Both return null despite their non-nullable types, so a caller gets null unless a
        /// derived class overrides them.
        /// </summary>
        protected virtual ThreadAwareAttribute __GetThreadAwareImpl() => null!;

        protected virtual AggregatableAttribute __GetCanonicalAggregatableAttribute() => null!;
    }

    partial class QuickActionRule
    {
        /// <summary>
        /// Same do-nothing defaults as the QuickAction members above, with the same null results
        /// from the two getters at the end.
        /// </summary>
        protected virtual void OnInstanceConstructed() { }

        protected new virtual object MemberwiseClone() => base.MemberwiseClone();

        protected virtual void OnParentChanged() { }

        protected virtual void OnAncestorChanged( AncestorChangedEventArgs args ) { }

        protected virtual void OnChildAttached( object? child, ChildInfo childInfo ) { }

        protected virtual void OnChildDetached( object? child, ChildInfo childInfo ) { }

        protected virtual object? QueryInterface( Type? type ) => type != null && type.IsInstanceOfType( this ) ? this : null;

        protected virtual bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object? state ) => this.VisitChildrenCore( visitor, options, state );

        protected virtual bool VisitChildrenCore( ChildVisitor visitor, ChildVisitorOptions options, object? state ) => true;

        protected virtual ThreadAwareAttribute __GetThreadAwareImpl() => null!;

        protected virtual AggregatableAttribute __GetCanonicalAggregatableAttribute() => null!;
    }
}

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain
{
    partial class AggregatableAttributeQuickActionDiagnosticActionRule
    {
        /// <summary>
        /// Makes this rule's own aspect instances from the prototypes in
        /// AggregatableQuickActionDiagnosticRuleAspects, all bound to this object by one
        /// AdviceArgs; the registry's Initialize must have run first, or the prototype fields are
        /// null and CreateInstance throws NullReferenceException.
        /// </summary>
        private void InitializeAspectInstances( AspectInitializationReason reason )
        {
            var args = new AdviceArgs( this );
            var aspects = PostSharp.ImplementationDetails.AspectRegistry.AggregatableQuickActionDiagnosticRuleAspects;
            this.asyncInitializedObjectAspect = (AsyncInitializedObjectAspect) aspects.AsyncInitializedObjectAspect.CreateInstance( args );
            this.immutableAspect = (ImmutableAttribute) aspects.ImmutableAspect.CreateInstance( args );
            this.aggregatableAspect = (AggregatableAttribute) aspects.AggregatableAspect.CreateInstance( args );
        }
    }
}

namespace PostSharp.ImplementationDetails
{
    /// <summary>The aspect instances bound to each woven class, which each new object copies for itself.</summary>
    internal static class AspectRegistry
    {
        /// <summary>
        /// One prototype of each aspect kind for a class; the public fields stay null until
        /// Initialize or outside code sets them.
        /// </summary>
        internal sealed class ClassAspects
        {
            public AggregatableAttribute AggregatableAspect = null!;
            public ImmutableAttribute ImmutableAspect = null!;
            public AsyncInitializedObjectAspect AsyncInitializedObjectAspect = null!;
            public ImportBaseAttribute OwnImportAspect = null!;

            /// <summary>
            /// When set, Initialize also makes an OwnImportAttribute for this type.
            /// </summary>
            private readonly Type? _importedType;

            public ClassAspects( Type? importedType = null ) => this._importedType = importedType;

            /// <summary>
            /// Uses ??= so only null fields are filled: calling it again, or after outside code set
            /// a field, keeps the existing objects.
            /// </summary>
            public void Initialize()
            {
                this.AggregatableAspect ??= new AggregatableAttribute();
                this.ImmutableAspect ??= new ImmutableAttribute();
                this.AsyncInitializedObjectAspect ??= new AsyncInitializedObjectAspect();

                if ( this._importedType != null )
                {
                    this.OwnImportAspect ??= new OwnImportAttribute( this._importedType );
                }
            }
        }

        /// <summary>
        /// Only ActionRuleAggregatableAspects passes an imported type, so it alone gets an
        /// OwnImportAspect after Initialize; the other two leave that field null.
        /// </summary>
        public static readonly ClassAspects AggregatableQuickActionDiagnosticRuleAspects = new();

        public static readonly ClassAspects AggregatableActionAspects = new();

        public static readonly ClassAspects ActionRuleAggregatableAspects = new( typeof(AggregatableAttributeQuickActionDiagnosticActionRule) );
    }
}
