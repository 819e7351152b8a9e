/*
 * Resolves serialized type names by first asking the portable binder. It then falls back to
 * assemblies already loaded in the app domain, matched by exact full name, and finally to
 * Assembly.Load.
 */
using System;
using System.Linq;
using System.Reflection;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Backstage
{
    public class VisualStudioSerializationBinder : PortableSerializationBinder
    {
        public override Type BindToType(string typeName, string assemblyName)
        {
            var type = base.BindToType(typeName, assemblyName);

            if (type == null)
            {
                // Ordinal equality needs the full name to match exactly, including version and
                // culture; otherwise Assembly.Load is tried, which throws if it cannot load.
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Equals(assemblyName, StringComparison.Ordinal)) ?? Assembly.Load(assemblyName);

                if (assembly == null)
                {
                    throw new InvalidOperationException("Cannot find or load assembly " + assemblyName);
                }

                // A missing type raises InvalidOperationException instead of returning null.
                type = assembly.GetType(typeName);

                if (type == null)
                {
                    throw new InvalidOperationException("Cannot find " + typeName + ", " + assemblyName);
                }
            }

            return type;
        }
    }
}
