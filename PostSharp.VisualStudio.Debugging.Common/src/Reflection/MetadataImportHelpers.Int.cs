using System.Collections.Generic;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection;

public static partial class MetadataImportHelpers
{
    /// <summary>
    /// Gets the first argument, an <see cref="int"/>, of the attribute of the given name on the member.
    /// </summary>
    public static unsafe bool GetAttributeArgumentInt(IMetadataImport metadataImport, int token, string attributeName, out int value)
    {
        if (metadataImport.GetCustomAttributeByName((uint)token, attributeName, out var blob, out var blobLength) == 0 && blob != null)
        {
            return ReadInt32Argument(blob, blobLength, out value);
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Gets the first argument, an <see cref="int"/>, of each attribute of the given name on the member; false
    /// when there is none.
    /// </summary>
    public static unsafe bool GetMultipleAttributeArgumentInt(IMetadataImport metadataImport, int token, string attributeName, out int[] values)
    {
        var result = new List<int>();

        if (GetAttributeToken(metadataImport, attributeName) is { } attributeToken)
        {
            uint cookie = 0;
            var attributes = new uint[16];

            try
            {
                fixed (uint* attributesPtr = attributes)
                {
                    while (metadataImport.EnumCustomAttributes(ref cookie, (uint)token, (uint)attributeToken, attributesPtr, (uint)attributes.Length, out var count) == 0 && count != 0)
                    {
                        for (var i = 0; i < count; i++)
                        {
                            if (metadataImport.GetCustomAttributeProps(attributes[i], out _, out _, out var blob, out var blobLength) == 0 &&
                                ReadInt32Argument(blob, blobLength, out var value))
                            {
                                result.Add(value);
                            }
                        }
                    }
                }
            }
            finally
            {
                metadataImport.CloseEnum(cookie);
            }
        }

        values = result.ToArray();
        return values.Length > 0;
    }

    /// <summary>
    /// The module references of the module, or null when it has none.
    /// </summary>
    private static unsafe int[]? GetModuleRefTokens(IMetadataImport metadataImport)
    {
        uint cookie = 0;
        var tokens = new uint[16];
        var result = new List<int>();

        try
        {
            fixed (uint* tokensPtr = tokens)
            {
                while (metadataImport.EnumModuleRefs(ref cookie, tokensPtr, (uint)tokens.Length, out var count) == 0 && count != 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        result.Add((int)tokens[i]);
                    }
                }
            }
        }
        finally
        {
            metadataImport.CloseEnum(cookie);
        }

        return result.Count == 0 ? null : result.ToArray();
    }

    /// <summary>
    /// Reads a blob made of the 2-byte prolog and a 4-byte little-endian integer.
    /// </summary>
    private static unsafe bool ReadInt32Argument(void* blob, int blobLength, out int value)
    {
        if (blob == null || blobLength < 6)
        {
            value = default;
            return false;
        }

        var bytes = (byte*)blob + 2;
        value = bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24);
        return true;
    }
}
