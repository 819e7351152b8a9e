/*
 * Declares the runtime's metadata import COM interface for the reflection helpers, which get it
 * from a module and call its enumeration, lookup and property methods. COM dispatches by slot
 * position, not by name, so every method keeps its place in declaration order whether or not it is
 * called. The methods that are used are marked PreserveSig and return the raw HRESULT as an int,
 * so callers test for 0 instead of catching exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    /// <summary>
    /// The runtime's COM interface that reads the metadata of a module (IMetaDataImport), in the order of its
    /// slots up to the last method that this assembly calls. The methods it does not call are declared without
    /// parameters: they only keep their slots.
    /// </summary>
    [ComImport]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    [Guid( "7DAC8207-D3AE-4C75-9B67-92801A497D44" )]
    public unsafe interface IMetadataImport
    {
        /// <summary>
        /// Returns nothing, so closing a cookie that is still 0, as happens when an enumeration
        /// found nothing, raises no exception here.
        /// </summary>
        [PreserveSig]
        void CloseEnum( uint hEnum );

        /// <summary>
        /// Each empty declaration only fills a slot: removing, adding or reordering one shifts
        /// every later method onto the wrong native entry.
        /// </summary>
        void CountEnum();
        void ResetEnum();
        void EnumTypeDefs();
        void EnumInterfaceImpls();
        void EnumTypeRefs();

        /// <summary>
        /// tkEnclosingClass is the enclosing type's token for a nested type, or the nil token for a
        /// top-level one; a missing type gives a failure HRESULT, and ptd is then not usable.
        /// </summary>
        [PreserveSig]
        int FindTypeDefByName( [MarshalAs( UnmanagedType.LPWStr )] string szTypeDef, uint tkEnclosingClass, out uint ptd );

        void GetScopeProps();
        void GetModuleFromScope();

        /// <summary>
        /// cchTypeDef is the buffer's capacity in characters; pchTypeDef reports the length the
        /// name needs, including its terminator, so a short buffer can be detected and the call
        /// repeated.
        /// </summary>
        [PreserveSig]
        int GetTypeDefProps( uint td, [MarshalAs( UnmanagedType.LPWStr )] StringBuilder szTypeDef, uint cchTypeDef, out uint pchTypeDef, out uint pdwTypeDefFlags, out uint ptkExtends );

        void GetInterfaceImplProps();
        void GetTypeRefProps();
        void ResolveTypeRef();
        void EnumMembers();
        void EnumMembersWithName();
        void EnumMethods();

        /// <summary>
        /// Follows the metadata enumeration pattern: phEnum starts at 0, each call fills at most
        /// cMax tokens and sets pcTokens, callers loop until the count is 0, then pass the cookie
        /// to CloseEnum.
        /// </summary>
        [PreserveSig]
        int EnumMethodsWithName( ref uint phEnum, uint cl, [MarshalAs( UnmanagedType.LPWStr )] string szName, uint* rMethods, uint cMax, out uint pcTokens );

        void EnumFields();
        void EnumFieldsWithName();
        void EnumParams();
        void EnumMemberRefs();
        void EnumMethodImpls();
        void EnumPermissionSets();
        void FindMember();
        void FindMethod();

        [PreserveSig]
        int FindField( uint td, [MarshalAs( UnmanagedType.LPWStr )] string szName, byte* pvSigBlob, uint cbSigBlob, out uint pmb );

        void FindMemberRef();
        void GetMethodProps();
        void GetMemberRefProps();
        void EnumProperties();
        void EnumEvents();
        void GetEventProps();
        void EnumMethodSemantics();
        void GetMethodSemantics();
        void GetClassLayout();
        void GetFieldMarshal();
        void GetRVA();
        void GetPermissionSetProps();
        void GetSigFromToken();
        void GetModuleRefProps();

        /// <summary>
        /// Uses the same cookie pattern as the other enumerations; the helpers read in batches of
        /// 16 tokens until a call returns no tokens.
        /// </summary>
        [PreserveSig]
        int EnumModuleRefs( ref uint phEnum, uint* rModuleRefs, uint cMax, out uint pcModuleRefs );

        /// <summary>
        /// ppvSig points into the module's metadata rather than a copy, so it is read only while
        /// the import is held.
        /// </summary>
        [PreserveSig]
        int GetTypeSpecFromToken( uint typespec, out void* ppvSig, out int pcbSig );

        void GetNameFromToken();
        void EnumUnresolvedMethods();
        void GetUserString();
        void GetPinvokeMap();
        void EnumSignatures();
        void EnumTypeSpecs();
        void EnumUserStrings();
        void GetParamForMethodIndex();

        [PreserveSig]
        int EnumCustomAttributes( ref uint phEnum, uint tk, uint tkType, uint* rCustomAttributes, uint cMax, out uint pcCustomAttributes );

        /// <summary>
        /// ppBlob points into the metadata; an attribute blob starts with the 2-byte prolog, which
        /// ReadInt32Argument skips before reading its first integer argument.
        /// </summary>
        [PreserveSig]
        int GetCustomAttributeProps( uint cv, out uint ptkObj, out uint ptkType, out void* ppBlob, out int pcbSize );

        [PreserveSig]
        int FindTypeRef( uint tkResolutionScope, [MarshalAs( UnmanagedType.LPWStr )] string szName, out uint ptr );

        /// <summary>
        /// Accepts a method or a field token; outputs that do not apply to that kind of member
        /// carry no meaning, and the name goes into the StringBuilder of capacity cchMember.
        /// </summary>
        [PreserveSig]
        int GetMemberProps(
            uint mb,
            out uint pClass,
            [MarshalAs( UnmanagedType.LPWStr )] StringBuilder szMember,
            int cchMember,
            out int pchMember,
            out uint pdwAttr,
            out IntPtr ppvSigBlob,
            out uint pcbSigBlob,
            out uint pulCodeRVA,
            out uint pdwImplFlags,
            out uint pdwCPlusTypeFlag,
            out IntPtr ppValue,
            out uint pcchValue );

        void GetFieldProps();
        void GetPropertyProps();
        void GetParamProps();

        /// <summary>
        /// ppData is null, with a non-zero HRESULT, when the member has no attribute of that name;
        /// GetAttributeArgumentInt checks both.
        /// </summary>
        [PreserveSig]
        int GetCustomAttributeByName( uint tkObj, [MarshalAs( UnmanagedType.LPWStr )] string szName, out void* ppData, out int pcbData );

        void IsValidToken();

        /// <summary>
        /// Fails for a type that is not nested; DeclaringType can then be taken as absent.
        /// </summary>
        [PreserveSig]
        int GetNestedClassProps( uint tdNestedClass, out uint ptdEnclosingClass );
    }
}
