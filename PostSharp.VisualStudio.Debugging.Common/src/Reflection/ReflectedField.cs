/*
 * Represents a field by its module and metadata token and works out its declaring type each time
 * DeclaringType is read, rather than storing it. The lookup opens the module's metadata importer
 * and asks it for the field's parent class token. It then hands that token to the module's
 * GetTypeDef and releases the importer afterwards when it is a COM object.
 */
using Microsoft.VisualStudio.Debugger;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection;

internal class ReflectedField : IReflectedField
{
    public IReflectedModule DeclaringModule { get; }
    public IReflectedType DeclaringType => GetDeclaringType(this);
    public int Token { get; }

    public ReflectedField(ReflectedModule declaringModule, int token)
    {
        DeclaringModule = declaringModule;
        Token = token;
    }

    private static IReflectedType GetDeclaringType(ReflectedField field)
    {
        IMetadataImport metadataImport = null;
        try
        {
            metadataImport = field.DeclaringModule.GetMetadataImport();
            if (metadataImport == null)
            {
                // A module without an importer, or a failed parent lookup, yields a null declaring
                // type instead of an exception.
                return null;
            }
            if (!MetadataImportHelpers.GetMemberParentTypeToken(metadataImport, field.Token, out int mdClass))
            {
                return null;
            }
            return field.DeclaringModule.GetTypeDef(mdClass);
        }
        finally
        {
            if (metadataImport != null && Marshal.IsComObject(metadataImport))
            {
                Marshal.ReleaseComObject(metadataImport);
            }
        }
    }
}
