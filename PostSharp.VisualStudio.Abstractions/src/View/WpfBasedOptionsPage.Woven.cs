// The members that the aspect weaver adds to WpfBasedOptionsPage for its threading and aggregation aspects; the
// woven option pages override them. Nothing weaves here, so they do what a page without aspects does.
using System;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Abstractions.View
{
    partial class WpfBasedOptionsPage
    {
        protected virtual void InitializeAspects() { }

        protected virtual void OnInstanceConstructed() { }

        protected new virtual object MemberwiseClone() => base.MemberwiseClone();

        protected virtual void OnParentChanged() { }

        protected virtual void OnChildAttached( object child, ChildInfo childInfo ) { }

        protected virtual object QueryInterface( Type type ) => type.IsInstanceOfType( this ) ? this : null!;

        protected virtual bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object state ) => this.VisitChildrenCore( visitor, options, state );

        protected virtual bool VisitChildrenCore( ChildVisitor visitor, ChildVisitorOptions options, object state ) => true;
    }
}
