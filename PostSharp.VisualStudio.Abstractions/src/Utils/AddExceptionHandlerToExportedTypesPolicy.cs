/*
 * Assembly-level aspect provider: it scans the assembly for ExportAttribute uses and yields an
 * ExceptionHandlerAttribute aspect for each public instance constructor of every exported type.
 * Aspects are produced lazily, one per constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Settings.ErrorHandling;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AddExceptionHandlerToExportedTypesPolicy : Attribute, IAspectProvider
    {
        public IEnumerable<AspectInstance> ProvideAspects(object targetElement)
        {
            // Tracks types already handled, so a type carrying several ExportAttribute instances
            // gets its constructors wrapped only once.
            HashSet<Type> types = new HashSet<Type>();

            foreach (var attribute in ReflectionSearch.GetCustomAttributesOfType(typeof(ExportAttribute)))
            {
                // Exports placed on members rather than on types are skipped.
                if (attribute.Target is Type type && types.Add(type))
                {
                    foreach (var constructor in type.GetConstructors(BindingFlags.Public | BindingFlags.Instance))
                    {
                        yield return new AspectInstance(constructor,
                            new ObjectConstruction(typeof(ExceptionHandlerAttribute)));
                    }                    
                }
            }
        }
    }
}
