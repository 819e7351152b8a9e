/*
 * An assembly-level constraint that rejects every use of DispatchedAttribute found through
 * ReflectionSearch, pointing users to DispatchToVsThreadAttribute instead.
 */
using System;
using System.Reflection;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Abstractions.Threading;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    [AttributeUsage( AttributeTargets.Assembly )]
    public sealed class UseDispatchToVsThreadInsteadOfDispatchedPolicyAttribute : Attribute, IConstraint
    {
        /// <summary>
        /// Reports error MY018 on the target of every DispatchedAttribute found rather than
        /// stopping at the first. Returns false if there was at least one, and true if there were
        /// none.
        /// </summary>
        public bool ValidateConstraint( object target )
        {
            var result = true;

            foreach ( var instance in ReflectionSearch.GetCustomAttributesOfType( typeof(DispatchedAttribute) ) )
            {
                result = false;
                Message.Write(
                    (MemberInfo) instance.Target, SeverityType.Error, "MY018", 
                    "Use {0} instead of {1}.", 
                    nameof(DispatchToVsThreadAttribute), nameof(DispatchedAttribute) );
            }

            return result;
        }
        
    }
}
