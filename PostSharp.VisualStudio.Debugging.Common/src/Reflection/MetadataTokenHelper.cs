/*
 * Tells whether a metadata token belongs to the TypeDef table by testing its top byte, so
 * 0x02000005 is a TypeDef and 0x06000001 is not.
 */
namespace PostSharp.VisualStudio.Debugging.Common.Reflection;

public static class MetadataTokenHelper
{
    // https://docs.microsoft.com/en-us/dotnet/api/system.reflection.metadatatokentype
    public static bool IsTypeDef(int token) => (token & 0xFF_000000) == 0x02_000000;
}
