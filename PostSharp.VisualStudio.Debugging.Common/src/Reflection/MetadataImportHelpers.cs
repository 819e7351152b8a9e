/*
 * Reads facts about types, methods, fields and custom attributes from a module's IMetadataImport
 * by token. Each method returns success as a bool, puts results in out parameters, and treats a
 * zero HRESULT as success instead of throwing. Attribute blobs and TypeSpec signatures are parsed
 * by hand from raw memory using the ECMA-335 compressed-integer encoding, with ReadByte and
 * ReadCompressedInt32 consuming a Span step by step. GetMethodFullName chains GetMethodName,
 * GetMemberParentTypeToken and GetTypeFullName. GetBaseTypeToken loops through
 * GetTypeDefFromTypeSpec until the base is no longer a TypeSpec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection;

public static partial class MetadataImportHelpers
{
    /// <summary>
    /// Reports whether the named attribute is attached to the token. A zero HRESULT alone is not
    /// enough: the returned blob pointer must also be non-null.
    /// </summary>
    public static unsafe bool IsAttributeDefined(IMetadataImport metadataImport, int token, string attributeName)
    {
        void* customAttributes;
        int attributesLength;
        if (metadataImport.GetCustomAttributeByName((uint)token, attributeName, out customAttributes, out attributesLength) == 0 && customAttributes != null)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Gets the value of the attribute argument of a specified type.
    /// </summary>
    public static unsafe bool GetAttributeArgumentString(IMetadataImport metadataImport, int token, string attributeName, out string value)
    {
        void* pointer;
        int attributesLength;
        if (metadataImport.GetCustomAttributeByName((uint)token, attributeName, out pointer, out attributesLength) == 0 && pointer != null)
        {
            var currentAttributePointer = (byte*)pointer;
            // Blobs shorter than four bytes skip the parsing and end in the false result.
            if (attributesLength >= 4)
            {
                // Skips the two-byte prolog that opens a custom attribute blob, so this points at
                // the first fixed argument. That argument is read as a SerString: a compressed
                // length followed by UTF-8 bytes.
                var valueLengthPtr = currentAttributePointer + 2;

                // https://learn.microsoft.com/en-us/dotnet/standard/metadata-and-self-describing-components#custom-attribute-metadata-format
                var valueLengthLength = 0;
                var l = *valueLengthPtr;
                uint valueLength = 0;
                // A lead byte of 0xFF encodes a null string. That counts as success with a null
                // value, unlike the not-found case, which also yields null but returns false.
                if (l == 0xFF)
                {
                    value = null;
                    return true;
                }

                // Decodes the compressed length: a clear top bit means one byte, a 10 prefix means
                // two bytes, and 110 means four. For example, 0x81 0x02 gives ((0x81 & ~0x80) <<
                // 8) | 0x02 = 258.
                if ((l & 0x80) == 0)
                {
                    valueLengthLength = 1;
                    valueLength = (uint)l;
                }
                else if ((l & 0x40) == 0)
                {
                    valueLengthLength = 2;
                    valueLength = ((uint)(l & ~0x80) << 8) | valueLengthPtr[1];
                }
                else if ((l & 0x20) == 0)
                {
                    valueLengthLength = 4;
                    valueLength = ((uint)(l & ~(0x80 | 0x40)) << 24) | ((uint)valueLengthPtr[1] << 16) | ((uint)valueLengthPtr[2] << 8) | valueLengthPtr[3];
                }

                // A lead byte of the form 111xxxxx other than 0xFF matches no branch. It leaves
                // the length size at zero and ends in the false result.
                if (valueLengthLength > 0)
                {
                    var name = new byte[valueLength];
                    // The blob must hold the prolog, the length bytes and the string.
                    if (attributesLength >= 2 + valueLengthLength + valueLength)
                    {
                        // Copies the string bytes that follow the length. For the blob 01 00 05
                        // followed by five characters, the check needs at least 2 + 1 + 5 = 8
                        // bytes and the copy starts at offset 3.
                        System.Runtime.InteropServices.Marshal.Copy((IntPtr)(valueLengthPtr + valueLengthLength), name, 0, (int)valueLength);
                        value = Encoding.UTF8.GetString(name);
                        return true;
                    }
                }
            }
        }

        // Reached when the attribute is absent, the blob is too short, or the length encoding is
        // not recognised.
        value = null;
        return false;
    }

    /// <summary>
    /// Tries each module reference from GetModuleRefTokens as the resolution scope for FindTypeRef
    /// and returns the first TypeRef token found. Returns null when that list is null or no scope
    /// contains the name.
    /// </summary>
    private static int? GetAttributeToken(IMetadataImport metadataImport, string attributeName)
    {
        var moduleRefTokens = GetModuleRefTokens(metadataImport);
        if (moduleRefTokens == null)
        {
            return null;
        }

        foreach (var moduleRefToken in moduleRefTokens)
        {
            if (metadataImport.FindTypeRef((uint)moduleRefToken, attributeName, out var attributeTypeDefOrRef) == 0)
            {
                return (int)attributeTypeDefOrRef;
            }
        }

        return null;
    }

    public static unsafe bool GetMemberParentTypeToken(IMetadataImport metadataImport, int memberToken, out int parentTypeToken)
    {
        // Passes an empty StringBuilder with zero capacity, so only the declaring class token is
        // taken. Callers use this with both method and field tokens.
        if (metadataImport.GetMemberProps((uint)memberToken, out var mdClass, new System.Text.StringBuilder(), 0, out _, out _, out _, out _, out _, out _, out _, out _, out _) == 0)
        {
            parentTypeToken = (int)mdClass;
            return true;
        }
        parentTypeToken = default;
        return false;
    }

    public static bool GetNestedMemberParentTypeToken(IMetadataImport metadataImport, int nestedTypeToken, out int parentTypeToken)
    {
        // Gives the enclosing type of a nested type. GetTypeFullName relies on a non-zero HRESULT
        // from this same call to stop climbing at a top-level type.
        if (metadataImport.GetNestedClassProps((uint)nestedTypeToken, out var enclosingTypeToken) == 0)
        {
            parentTypeToken = (int)enclosingTypeToken;
            return true;
        }
        parentTypeToken = default;
        return false;
    }

    /// <summary>
    /// Collects the tokens of all methods of the type with the given name into a pinned 16-slot
    /// buffer, batch by batch. It closes the enumerator afterwards and returns true on every path,
    /// so callers must test the array length: an empty array means no match.
    /// </summary>
    public static unsafe bool GetMethodTokensByName(IMetadataImport metadataImport, int typeToken, string methodName, out int[] methodTokens)
    {
        uint cookie = 0;
        var tokens = new uint[16];

        List<int> tokenList = new List<int>();
        fixed (uint* tokensPtr = tokens)
        {
            while (true)
            {
                // The cookie starts at zero and carries the enumeration position between calls. A
                // type with 20 matches is read as 16, then 4, and the loop ends on a call that
                // returns none.
                if (metadataImport.EnumMethodsWithName(ref cookie, (uint)typeToken, methodName, tokensPtr, (uint)tokens.Length, out var length) == 0 && length != 0)
                {
                    for (int i = 0; i < length; i++)
                    {
                        tokenList.Add((int)tokens[i]);
                    }
                }
                else
                {
                    break;
                }
            }
        }

        metadataImport.CloseEnum(cookie);

        methodTokens = tokenList.ToArray();
        return true;
    }

    public static bool GetNestedTypeTokenByName(IMetadataImport metadataImport, int typeToken, string nestedTypeName, out int nestedTypeToken)
    {
        // The type token is passed as the enclosing class, so only a type nested in it by that
        // simple name is found.
        if (metadataImport.FindTypeDefByName(nestedTypeName, (uint)typeToken, out var token) == 0)
        {
            nestedTypeToken = (int)token;
            return true;
        }
        nestedTypeToken = default;
        return false;
    }

    /// <summary>
    /// Takes the text after the last '+' if there is one, otherwise after the last '.'. So
    /// "Ns.Outer+&lt;Run&gt;d__1" gives "&lt;Run&gt;d__1", "Ns.Type" gives "Type", and a name with
    /// neither separator gives null.
    /// </summary>
    public static string GetTypeNameFromTypeFullName(string typeFullName)
    {
        var lastSeparatorIndex = typeFullName.LastIndexOf('+');
        if (lastSeparatorIndex >= 0)
        {
            return typeFullName.Substring(lastSeparatorIndex + 1);
        }
        lastSeparatorIndex = typeFullName.LastIndexOf('.');
        if (lastSeparatorIndex >= 0)
        {
            return typeFullName.Substring(lastSeparatorIndex + 1);
        }
        return null;
    }

    public static unsafe bool GetFieldByName(IMetadataImport metadataImport, int typeToken, string name, out int fieldToken)
    {
        // No signature blob is passed, so the field is looked up by name within the type token.
        if (metadataImport.FindField((uint)typeToken, name, null, 0, out var tokenFound) == 0)
        {
            fieldToken = (int)tokenFound;
            return true;
        }
        fieldToken = default;
        return false;
    }

    /// <summary>
    /// Gets the base type of a specified type.
    /// </summary>
    public static bool GetBaseTypeToken(IMetadataImport metadataImport, int typeToken, out int baseTypeToken)
    {
        // Only the extends token is read and the HRESULT is not checked. A zero tkExtends, as for
        // a type with no base, returns false.
        metadataImport.GetTypeDefProps((uint)typeToken, new StringBuilder(0), 0u, out _, out _, out var tkExtends);
        if (tkExtends == 0)
        {
            baseTypeToken = default;
            return false;
        }

        // A generic base such as List<int> is stored as a TypeSpec. Each pass replaces one
        // TypeSpec with the token of its generic type, and a signature that cannot be decoded ends
        // in false.
        while ((tkExtends & /* TypeSpec */ 0x1B000000u) == 0x1B000000u)
        {
            if (!GetTypeDefFromTypeSpec(metadataImport, tkExtends, out tkExtends))
            {
                baseTypeToken = default;
                return false;
            }
        }

        // The result may be a TypeDef or a TypeRef token; for example, a base type from another
        // assembly comes back as a TypeRef.
        baseTypeToken = (int)tkExtends;
        return true;
    }

    private static unsafe bool GetTypeDefFromTypeSpec(IMetadataImport metadataImport, uint typeSpecToken, out uint typeDefOrRefToken)
    {
        // https://github.com/dotnet/runtime/blob/main/src/native/managed/cdac/Legacy/TypeBase.cs
        // https://github.com/dotnet/runtime/blob/8fb428ce3a433891d92cae41ea8c7527cde9e378/docs/design/datacontracts/Signature.md
        // https://stackoverflow.com/questions/44766174/get-type-parameters-from-typespec-metadata-token

        if (metadataImport.GetTypeSpecFromToken(typeSpecToken, out var pvSig, out var cbSig) == 0)
        {
            // Only a signature that starts GENERICINST CLASS is handled, so a generic value type
            // or any other shape returns false. After those two bytes comes the compressed index
            // of the generic type itself; the argument count and type arguments are left unread.
            var data = new Span<byte>(pvSig, cbSig);
            if (ReadByte(ref data) is /* ELEMENT_TYPE_GENERICINST */ 0x15  &&
                ReadByte(ref data) is /* ELEMENT_TYPE_CLASS */ 0x12 &&
                ReadCompressedInt32(ref data) is { } typeDefOrRefOrSpec)
            {
                typeDefOrRefToken = DecodeTypeDefOrRefOrSpec(typeDefOrRefOrSpec);
                return true;
            }
        }
        typeDefOrRefToken = default;
        return false;
    }

    /// <summary>
    /// Consumes one byte by re-slicing the caller's span, so successive calls walk forward through
    /// the signature. An empty span gives null.
    /// </summary>
    private static byte? ReadByte(ref Span<byte> data)
    {
        if (data.Length > 0)
        {
            var value = data[0];
            data = data.Slice(1);
            return value;
        }
        return null;
    }

    /// <summary>
    /// Decodes an ECMA-335 compressed unsigned integer of one, two or four bytes and advances the
    /// span past it. For example, C0 00 01 00 gives 0x100 and consumes four bytes. Returns null on
    /// an empty span, on too few bytes for the encoded width, or on a 111 prefix.
    /// </summary>
    private static uint? ReadCompressedInt32(ref Span<byte> data)
    {
        if (data.Length == 0)
        {
            return null;
        }

        if ((data[0] & 0x80) == 0)
        {
            var value = data[0];
            data = data.Slice(1);
            return (uint)value;
        }
        if ((data[0] & 0x40) == 0 && data.Length >= 2)
        {
            var value = ((data[0] & ~0x80) << 8) | data[1];
            data = data.Slice(2);
            return (uint)value;
        }
        if ((data[0] & 0x20) == 0 && data.Length >= 4)
        {
            var value = ((data[0] & ~(0x80 | 0x40)) << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
            data = data.Slice(4);
            return (uint)value;
        }
        return null;
    }

    private static uint DecodeTypeDefOrRefOrSpec(uint typeDefOrRefOrSpec)
    {
        // https://github.com/dotnet/runtime/blob/8fb428ce3a433891d92cae41ea8c7527cde9e378/docs/design/datacontracts/Signature.md
        // https://stackoverflow.com/questions/44766174/get-type-parameters-from-typespec-metadata-token

        // TypeDefOrRefOrSpecEncoded | token
        // -------------------------------
        //               0 = TypeDef | 0x2
        //                1 = TypeRef | 0x1
        //              2 = TypeSpec | 0x1B

        uint tkRaw = typeDefOrRefOrSpec & 0b11;
        // The low two bits select the table and the rest is the row. For example, 0x49 has tag 1
        // and row 0x12, giving TypeRef token 0x01000012. Tag 3 also falls to the TypeSpec branch.
        uint rid = typeDefOrRefOrSpec >> 2;
        int tkType = tkRaw switch
        {
            0 => /* TypeDef */ 0x02_000000,
            1 => /* TypeRef */ 0x01_000000,
            _ => /* TypeSpec */ 0x1B_000000,
        };

        return rid | (uint)tkType;
    }

    public static bool GetMethodFullName(IMetadataImport metadataImport, int methodToken, out string methodFullName)
    {
        if (GetMethodName(metadataImport, methodToken, out var methodName) &&
            GetMemberParentTypeToken(metadataImport, methodToken, out var parentTypeToken) &&
            GetTypeFullName(metadataImport, parentTypeToken, out var typeName))
        {
            // A method Run in nested type Ns.Outer+Inner yields "Ns.Outer+Inner.Run". The result
            // is false if any of the three lookups fails, for instance when the parent is not a
            // TypeDef.
            methodFullName = typeName + "." + methodName;
            return true;
        }

        methodFullName = null;
        return false;
    }

    public static unsafe bool GetMethodName(IMetadataImport metadataImport, int methodToken, out string methodName)
    {
        // The 256-character buffer bounds the name that GetMemberProps can return.
        var name = new System.Text.StringBuilder(256);
        if (metadataImport.GetMemberProps((uint)methodToken, out _, name, 256, out _, out _, out _, out _, out _, out _, out _, out _, out _) != 0)
        {
            methodName = null;
            return false;
        }
        methodName = name.ToString();
        return true;
    }

    public static bool GetTypeFullName(IMetadataImport metadataImport, int typeToken, out string typeName)
    {
        // Names are pushed innermost first while climbing through enclosing classes, then popped
        // outermost first and joined by '+'. For example, <Run>d__1 nested in Ns.Outer becomes
        // "Ns.Outer+<Run>d__1", with the namespace coming from the outermost TypeDef name.
        var stack = new Stack<string>();

        var currentToken = (uint)typeToken;
        while (true)
        {
            var name = new StringBuilder(256);
            // Fails for any token GetTypeDefProps rejects, such as a TypeRef, even part way up the
            // chain.
            if (metadataImport.GetTypeDefProps(currentToken, name, 256, out _, out _, out _) != 0)
            {
                typeName = null;
                return false;
            }
            stack.Push(name.ToString());

            // A non-zero result means the current type is not nested, which ends the climb.
            if (metadataImport.GetNestedClassProps(currentToken, out var parentToken) != 0)
            {
                break;
            }
            currentToken = parentToken;
        }
        bool isFirst = true;
        var builder = new StringBuilder();
        while (stack.Count > 0)
        {
            if (isFirst)
            {
                isFirst = false;
            }
            else
            {
                builder.Append('+');
            }
            builder.Append(stack.Pop());
        }

        typeName = builder.ToString();
        return true;
    }
}
