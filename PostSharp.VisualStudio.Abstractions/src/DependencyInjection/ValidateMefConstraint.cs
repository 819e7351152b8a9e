/*
 * An assembly-level compile-time constraint that reports error MY004 for each [Import] or
 * [ImportMany] usage whose declaring type lacks [Export]. ValidateCode collects both attribute
 * kinds through ReflectionSearch, resolves each usage to the type that declares it, and checks
 * that type.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection;

[MulticastAttributeUsage( MulticastTargets.Assembly )]
public class ValidateMefConstraint : ScalarConstraint
{
    public override void ValidateCode( object target )
    {
        // Union merges the two searches into one sequence and drops duplicate entries.
        foreach ( var import in ReflectionSearch.GetCustomAttributesOfType( typeof( ImportAttribute ) ).Union( ReflectionSearch.GetCustomAttributesOfType( typeof( ImportManyAttribute ) ) ) )
        {
            Type? declaringType;

            if ( import.Target is MemberInfo member )
            {
                declaringType = member.DeclaringType;
            }
            else if ( import.Target is ParameterInfo parameter )
            {
                // For a constructor parameter, the owning constructor's declaring type is checked.
                declaringType = parameter.Member.DeclaringType;
            }
            else
            {
                // Usages on any other target are skipped without a message.
                continue;
            }

            // A usage passes only when its declaring type is decorated with ExportAttribute.
            if ( !declaringType.IsDefined( typeof( ExportAttribute ) ) )
            {
                Message.Write( MessageLocation.Of( import.Target ), SeverityType.Error, "MY004", "{0}: don't use [Import]. Use [OwnImport], [MefImport] or [VsImport] instead. [Import] can be used only for MEF services in a class that has [Export].", import.Target );
            }
        }
    }
}
