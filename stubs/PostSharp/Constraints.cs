// Stand-in for the aspect framework's architecture constraints (PostSharp.Constraints): the weaver checks
// them at build time; here they are plain attributes with their validation methods.
using System;
using PostSharp.Extensibility;

namespace PostSharp.Constraints
{
    public interface IConstraint
    {
        bool ValidateConstraint( object target );
    }

    public abstract class ScalarConstraint : MulticastAttribute, IConstraint
    {
        public virtual bool ValidateConstraint( object target ) => true;

        public abstract void ValidateCode( object target );
    }

    public abstract class ReferentialConstraint : MulticastAttribute
    {
        public abstract void ValidateCode( object target, System.Reflection.Assembly assembly );
    }

    [AttributeUsage( AttributeTargets.All, AllowMultiple = true )]
    public sealed class InternalAttribute : MulticastAttribute { }

    [AttributeUsage( AttributeTargets.All, AllowMultiple = true )]
    public sealed class ProtectedAttribute : MulticastAttribute { }

    [AttributeUsage( AttributeTargets.All, AllowMultiple = true )]
    public sealed class ComponentInternalAttribute : MulticastAttribute
    {
        public ComponentInternalAttribute( params string[] friends ) => this.Friends = friends;

        public string[] Friends { get; }
    }
}
