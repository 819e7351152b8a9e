/*
 * Tests the debugger extension against in-memory debug engine objects. Metadata answers a module's
 * IMetadataImport queries from dictionaries filled by AddType and AddMethod. CreateDebuggee wraps
 * it in a process, CLR runtime and module, so the reflection provider and call-stack filter read
 * it as they would a running debuggee. The tests cover frame filtering of aspect code and the
 * pairing of async kick-off and MoveNext methods. They also cover sequence points fetched through
 * an intercepted custom message, and the aggregation of exceptions across nested ExceptionTracker
 * scopes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using Microsoft.VisualStudio.Debugger.DefaultPort;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.VisualStudio.Debugging.Client;
using PostSharp.VisualStudio.Debugging.Common;
using PostSharp.VisualStudio.Debugging.Common.DkmWrappers;
using PostSharp.VisualStudio.Debugging.Common.ExceptionTracking;
using PostSharp.VisualStudio.Debugging.Common.Messaging;
using PostSharp.VisualStudio.Debugging.Common.Reflection;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Debugging;

public class DebuggingTests
{
    /// <summary>
    /// Full attribute name looked up by GetCustomAttributeByName; in the filter test, Get carries
    /// it as generated aspect code.
    /// </summary>
    private const string _aspectGeneratedCode = "PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute";
    /// <summary>
    /// Marks an aspect's own method; OnEntry carries it in the filter test.
    /// </summary>
    private const string _aspectMethod = "PostSharp.Aspects.Internals.DebuggerAspectMethodAttribute";
    /// <summary>
    /// Carried by an async kick-off method, naming its state machine type by reflection name.
    /// </summary>
    private const string _asyncStateMachine = "System.Runtime.CompilerServices.AsyncStateMachineAttribute";

    /// <summary>The metadata of a module of the debuggee: types, methods and the blobs of their attributes.</summary>
    private sealed unsafe class Metadata : IMetadataImport
    {
        /// <summary>
        /// TypeDef token to name and enclosing type token; 0 marks a top-level type.
        /// </summary>
        private readonly Dictionary<uint, (string Name, uint Enclosing)> _types = new();
        /// <summary>
        /// MethodDef token to name and declaring type token.
        /// </summary>
        private readonly Dictionary<uint, (string Name, uint Parent)> _methods = new();
        /// <summary>
        /// Keyed by (method token, attribute full name), this holds the blob's unmanaged address.
        /// Under the name plus '#length' it holds the blob's byte length, stored as an IntPtr.
        /// </summary>
        private readonly Dictionary<(uint, string), IntPtr> _attributes = new();

        /// <summary>
        /// Overwrites any type already under the token, and returns the token so callers can keep
        /// it in a local.
        /// </summary>
        public uint AddType( uint token, string name, uint enclosing = 0 )
        {
            this._types[token] = (name, enclosing);

            return token;
        }

        public uint AddMethod( uint token, string name, uint parent, params (string Attribute, byte[] Blob)[] attributes )
        {
            this._methods[token] = (name, parent);

            foreach ( var (attribute, blob) in attributes )
            {
                // The blob is copied to unmanaged memory because GetCustomAttributeByName hands
                // out a raw pointer to it.
                var memory = Marshal.AllocHGlobal( blob.Length );
                Marshal.Copy( blob, 0, memory, blob.Length );
                this._attributes[(token, attribute)] = memory;
                this._attributes[(token, attribute + "#length")] = (IntPtr) blob.Length;
            }

            return token;
        }

        /// <summary>
        /// Builds a custom-attribute blob with one string argument: prolog bytes 1 and 0, a
        /// one-byte length, the UTF-8 text, then a zero two-byte count of named arguments. The
        /// single length byte is a valid packed length only below 128 and counts characters, so
        /// values must be short ASCII. For example, "abc" gives 01 00 03 61 62 63 00 00.
        /// </summary>
        public static byte[] StringArgument( string value ) => new byte[] { 1, 0, (byte) value.Length }.Concat( Encoding.UTF8.GetBytes( value ) ).Concat( new byte[] { 0, 0 } ).ToArray();

        /// <summary>
        /// Uses the same layout for one int argument, written by BitConverter in machine byte
        /// order; the blob format expects little-endian. For example, 0 gives eight zero bytes
        /// after the prolog.
        /// </summary>
        public static byte[] IntArgument( int value ) => new byte[] { 1, 0 }.Concat( BitConverter.GetBytes( value ) ).Concat( new byte[] { 0, 0 } ).ToArray();

        /// <summary>
        /// No enumeration state is kept, so closing is a no-op.
        /// </summary>
        public void CloseEnum( uint hEnum ) { }

        public int FindTypeDefByName( string szTypeDef, uint tkEnclosingClass, out uint ptd )
        {
            // FirstOrDefault yields key 0 when nothing matches, which doubles as 'not found'. A
            // type stored under token 0 could not be found.
            ptd = this._types.FirstOrDefault( t => t.Value.Name == szTypeDef && t.Value.Enclosing == tkEnclosingClass ).Key;

            // 0 means found and 1 means not found, the S_OK and S_FALSE HRESULT values.
            return ptd == 0 ? 1 : 0;
        }

        /// <summary>
        /// Only the name is filled; the flags, base type token and reported name length are all 0.
        /// </summary>
        public int GetTypeDefProps( uint td, StringBuilder szTypeDef, uint cchTypeDef, out uint pchTypeDef, out uint pdwTypeDefFlags, out uint ptkExtends )
        {
            (pchTypeDef, pdwTypeDefFlags, ptkExtends) = (0, 0, 0);

            if ( !this._types.TryGetValue( td, out var type ) )
            {
                return 1;
            }

            szTypeDef.Append( type.Name );

            return 0;
        }

        public int EnumMethodsWithName( ref uint phEnum, uint cl, string szName, uint* rMethods, uint cMax, out uint pcTokens )
        {
            // The first call, with a zero handle, returns up to cMax matching tokens, then sets
            // the handle to 1. Any later call returns none, which ends the caller's loop. Two
            // matches with cMax 1 would report only one.
            var tokens = phEnum == 0 ? this._methods.Where( m => m.Value.Parent == cl && m.Value.Name == szName ).Select( m => m.Key ).Take( (int) cMax ).ToArray() : Array.Empty<uint>();
            phEnum = 1;
            pcTokens = (uint) tokens.Length;

            for ( var i = 0; i < tokens.Length; i++ )
            {
                // rMethods must hold at least cMax entries; only tokens.Length of them are
                // written.
                rMethods[i] = tokens[i];
            }

            return 0;
        }

        public int GetMemberProps(
            uint mb,
            out uint pClass,
            StringBuilder szMember,
            int cchMember,
            out int pchMember,
            out uint pdwAttr,
            out IntPtr ppvSigBlob,
            out uint pcbSigBlob,
            out uint pulCodeRVA,
            out uint pdwImplFlags,
            out uint pdwCPlusTypeFlag,
            out IntPtr ppValue,
            out uint pcchValue )
        {
            (pchMember, pdwAttr, ppvSigBlob, pcbSigBlob, pulCodeRVA, pdwImplFlags, pdwCPlusTypeFlag, ppValue, pcchValue) = (0, 0, IntPtr.Zero, 0, 0, 0, 0, IntPtr.Zero, 0);
            // All out parameters are assigned up front, as C# requires on the early-return path.
            pClass = 0;

            if ( !this._methods.TryGetValue( mb, out var method ) )
            {
                return 1;
            }

            // Only the declaring type and the name are reported; the signature blob stays empty.
            pClass = method.Parent;
            szMember.Append( method.Name );

            return 0;
        }

        public int GetCustomAttributeByName( uint tkObj, string szName, out void* ppData, out int pcbData )
        {
            // The pointer and its length sit under two keys. On a miss the data is null, the size
            // 0 and the result 1.
            var found = this._attributes.TryGetValue( (tkObj, szName), out var data );
            ppData = found ? (void*) data : null;
            pcbData = found ? (int) this._attributes[(tkObj, szName + "#length")] : 0;

            return found ? 0 : 1;
        }

        public int GetNestedClassProps( uint tdNestedClass, out uint ptdEnclosingClass )
        {
            // A top-level type reports enclosing token 0 and result 1, the same as an unknown
            // token. The nested <GetAsync>d__3 reports App.Cache.
            ptdEnclosingClass = this._types.TryGetValue( tdNestedClass, out var type ) ? type.Enclosing : 0;

            return ptdEnclosingClass == 0 ? 1 : 0;
        }

        /// <summary>
        /// Reports that the module references no other modules.
        /// </summary>
        public int EnumModuleRefs( ref uint phEnum, uint* rModuleRefs, uint cMax, out uint pcModuleRefs )
        {
            pcModuleRefs = 0;

            return 0;
        }

        /// <summary>
        /// The remaining interface members throw NotSupportedException, so any call into them fails
        /// at once.
        /// </summary>
        void IMetadataImport.CountEnum() => throw new NotSupportedException();

        void IMetadataImport.ResetEnum() => throw new NotSupportedException();

        void IMetadataImport.EnumTypeDefs() => throw new NotSupportedException();

        void IMetadataImport.EnumInterfaceImpls() => throw new NotSupportedException();

        void IMetadataImport.EnumTypeRefs() => throw new NotSupportedException();

        void IMetadataImport.GetScopeProps() => throw new NotSupportedException();

        void IMetadataImport.GetModuleFromScope() => throw new NotSupportedException();

        void IMetadataImport.GetInterfaceImplProps() => throw new NotSupportedException();

        void IMetadataImport.GetTypeRefProps() => throw new NotSupportedException();

        void IMetadataImport.ResolveTypeRef() => throw new NotSupportedException();

        void IMetadataImport.EnumMembers() => throw new NotSupportedException();

        void IMetadataImport.EnumMembersWithName() => throw new NotSupportedException();

        void IMetadataImport.EnumMethods() => throw new NotSupportedException();

        void IMetadataImport.EnumFields() => throw new NotSupportedException();

        void IMetadataImport.EnumFieldsWithName() => throw new NotSupportedException();

        void IMetadataImport.EnumParams() => throw new NotSupportedException();

        void IMetadataImport.EnumMemberRefs() => throw new NotSupportedException();

        void IMetadataImport.EnumMethodImpls() => throw new NotSupportedException();

        void IMetadataImport.EnumPermissionSets() => throw new NotSupportedException();

        void IMetadataImport.FindMember() => throw new NotSupportedException();

        void IMetadataImport.FindMethod() => throw new NotSupportedException();

        void IMetadataImport.FindMemberRef() => throw new NotSupportedException();

        void IMetadataImport.GetMethodProps() => throw new NotSupportedException();

        void IMetadataImport.GetMemberRefProps() => throw new NotSupportedException();

        void IMetadataImport.EnumProperties() => throw new NotSupportedException();

        void IMetadataImport.EnumEvents() => throw new NotSupportedException();

        void IMetadataImport.GetEventProps() => throw new NotSupportedException();

        void IMetadataImport.EnumMethodSemantics() => throw new NotSupportedException();

        void IMetadataImport.GetMethodSemantics() => throw new NotSupportedException();

        void IMetadataImport.GetClassLayout() => throw new NotSupportedException();

        void IMetadataImport.GetFieldMarshal() => throw new NotSupportedException();

        void IMetadataImport.GetRVA() => throw new NotSupportedException();

        void IMetadataImport.GetPermissionSetProps() => throw new NotSupportedException();

        void IMetadataImport.GetSigFromToken() => throw new NotSupportedException();

        void IMetadataImport.GetModuleRefProps() => throw new NotSupportedException();

        void IMetadataImport.GetNameFromToken() => throw new NotSupportedException();

        void IMetadataImport.EnumUnresolvedMethods() => throw new NotSupportedException();

        void IMetadataImport.GetUserString() => throw new NotSupportedException();

        void IMetadataImport.GetPinvokeMap() => throw new NotSupportedException();

        void IMetadataImport.EnumSignatures() => throw new NotSupportedException();

        void IMetadataImport.EnumTypeSpecs() => throw new NotSupportedException();

        void IMetadataImport.EnumUserStrings() => throw new NotSupportedException();

        void IMetadataImport.GetParamForMethodIndex() => throw new NotSupportedException();

        void IMetadataImport.GetFieldProps() => throw new NotSupportedException();

        void IMetadataImport.GetPropertyProps() => throw new NotSupportedException();

        void IMetadataImport.GetParamProps() => throw new NotSupportedException();

        void IMetadataImport.IsValidToken() => throw new NotSupportedException();

        public int FindField( uint td, string szName, byte* pvSigBlob, uint cbSigBlob, out uint pmb ) => throw new NotSupportedException();

        public int GetTypeSpecFromToken( uint typespec, out void* ppvSig, out int pcbSig ) => throw new NotSupportedException();

        public int EnumCustomAttributes( ref uint phEnum, uint tk, uint tkType, uint* rCustomAttributes, uint cMax, out uint pcCustomAttributes ) => throw new NotSupportedException();

        public int GetCustomAttributeProps( uint cv, out uint ptkObj, out uint ptkType, out void* ppBlob, out int pcbSize ) => throw new NotSupportedException();

        public int FindTypeRef( uint tkResolutionScope, string szName, out uint ptr ) => throw new NotSupportedException();
    }

    /// <summary>
    /// One object serves both option interfaces; call-stack filtering and stepping over aspects
    /// default to on.
    /// </summary>
    private sealed class Options : IAdvancedOptions, IDebuggerOptions
    {
        public event EventHandler? Changed;

        public bool DebuggerLogEnabled { get; set; }

        public int DelayAfterSymbolFileChanged { get; set; }

        public bool FilterCallStack { get; set; } = true;

        public bool DebuggerExtensionsDisabled { get; set; }

        public bool StepOverAspects { get; set; } = true;

        public bool AllowDebuggedProcessInterop { get; set; }

        /// <summary>
        /// Editing returns the same instance, so Save on it raises Changed for every holder of this
        /// object.
        /// </summary>
        public IOptions GetEditable() => this;

        public void Save() => this.Changed?.Invoke( this, EventArgs.Empty );
    }

    private sealed class OutputWindow : IDebuggerOutputWindow
    {
        /// <summary>
        /// Discards all output.
        /// </summary>
        public void WriteLine( string format, params object[] args ) { }
    }

    /// <summary>A debuggee with one module, as the engine gives it to the IDE-side components.</summary>
    private static (DkmProcess Process, DkmClrModuleInstance Module) CreateDebuggee( Metadata metadata )
    {
        var process = new DkmProcess( Guid.NewGuid(), new DkmTransportConnection() );
        var runtime = new DkmClrRuntimeInstance( process, new DkmRuntimeInstanceId( Guid.NewGuid(), 1 ), null );
        // The module's metadata callback hands back the given Metadata each time it is asked.
        var module = new DkmClrModuleInstance( "/app/App.dll", runtime, new DkmClrAppDomain( 1 ), Guid.NewGuid(), () => metadata );

        return (process, module);
    }

    /// <summary>
    /// Goes from the runtime wrapper to the module wrapper to the MethodDef by token; the ! assumes
    /// the token exists in the metadata.
    /// </summary>
    private static IReflectedMethod GetMethod( DkmClrModuleInstance module, uint token )
        => ReflectionProviderFactory.GetReflectionProvider( DkmClrRuntimeInstanceWrapper.Get( module.RuntimeInstance ) )
            .GetModule( DkmClrModuleInstanceWrapper.Get( module ) )
            .GetMethodDef( (int) token )!;

    [Fact]
    public async Task TheCallStackFilterHidesTheAspectFramesAndKeepsTheUserFrames()
    {
        TestSupport.StartBackstage();
        var metadata = new Metadata();
        // Tokens follow the metadata token layout: 0x02 in the top byte for TypeDef rows, 0x06 for
        // MethodDef rows, and the low bytes as the row number.
        var program = metadata.AddType( 0x02000002, "App.Program" );
        var cache = metadata.AddType( 0x02000003, "App.Cache" );
        var aspect = metadata.AddType( 0x02000004, "App.LogAspect" );
        var main = metadata.AddMethod( 0x06000001, "Main", program );
        // Get is marked as generated aspect code and OnEntry as an aspect method; both attributes
        // take an int argument of 0.
        var get = metadata.AddMethod( 0x06000002, "Get", cache, (_aspectGeneratedCode, Metadata.IntArgument( 0 )) );
        var onEntry = metadata.AddMethod( 0x06000003, "OnEntry", aspect, (_aspectMethod, Metadata.IntArgument( 0 )) );
        var compute = metadata.AddMethod( 0x06000004, "Compute", cache );
        // The woven method points through DebuggerSourceMethodAttribute at token 0x06000006, the
        // Ship method added next. The filter shows that name in its place.
        var ship = metadata.AddMethod( 0x06000005, "<Ship>z__Woven", cache, ("PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute", Metadata.IntArgument( 0x06000006 )) );
        metadata.AddMethod( 0x06000006, "Ship", cache );
        var (process, module) = CreateDebuggee( metadata );
        // A second module named PostSharp.dll joins the same runtime and shares the metadata. It
        // is reached below only through the runtime's module list.
        new DkmClrModuleInstance( "/app/PostSharp.dll", module.RuntimeInstance, null, Guid.NewGuid(), () => metadata );

        IDkmModuleInstanceLoadNotification watcher = new ModuleInstanceLoadWatcher();
        // Index 1 takes the runtime's second module instance, which is PostSharp.dll when
        // instances keep creation order. The work list and event descriptor are empty.
        watcher.OnModuleInstanceLoad( module.RuntimeInstance.GetModuleInstances()[1], new DkmWorkList(), new DkmEventDescriptorS() );

        var thread = new DkmThread( process );
        // Frames run innermost first: Compute, OnEntry, Get, Main, then the woven method. Frame i
        // starts at 0x1000 + i × 0x100, so OnEntry is at 0x1100 and the woven frame at 0x1400,
        // each 0x100 bytes long. The text is the token in hex, e.g. 'App.dll!6000001' for Main.
        var frames = new[] { compute, onEntry, get, main, ship }
            .Select( ( method, i ) => DkmStackWalkFrame.Create(
                thread,
                DkmClrInstructionAddress.Create( module.RuntimeInstance, module, new DkmClrMethodId( (int) method, 1 ), 0, 0, null ),
                (ulong) ( 0x1000 + ( i * 0x100 ) ),
                0x100,
                DkmStackWalkFrameFlags.None,
                method == ship ? "App.Cache.<Ship>z__Woven(ConstructorDepth __depth)" : $"App.dll!{method:x}",
                null,
                null ) )
            .ToList();

        foreach ( var frame in frames )
        {
            thread.CallStack.Add( frame );
        }

        // The same Options object fills both option imports, so FilterCallStack and
        // StepOverAspects are true.
        var options = new Options();
        var filter = new CallStackFilterDebuggerService();
        TestSupport.SetImport<IAdvancedOptions>( filter, "AdvancedOptions", options );
        TestSupport.SetImport<IDebuggerOptions>( filter, "DebuggerOptions", options );
        TestSupport.SetImport<IDebuggerOutputWindow>( filter, "OutputWindow", new OutputWindow() );
        // Initialization is begun and then awaited, so the filter is ready before the first frame.
        filter.BeginInitialize( CancellationToken.None );
        await filter.WhenInitializedAsync( CancellationToken.None );

        var context = new DkmStackContext( thread, new DkmInspectionSession(), new DkmFrameFormatOptions() );
        // Each frame goes through FilterNextFrame in stack order with one shared context. Each
        // result is the array of frames shown in its place.
        var filtered = frames.Select( f => ( (IDkmCallStackFilter) filter ).FilterNextFrame( context, f )! ).ToList();

        // A user frame passes through as the very same object.
        Assert.Same( frames[0], filtered[0].Single() );
        // OnEntry's frame becomes one hidden placeholder.
        Assert.Equal( new[] { "[Aspect Code - Hidden]" }, filtered[1].Select( f => f.Description ) );
        // Get's generated frame shows as a visible aspect frame followed by a hidden placeholder.
        Assert.Equal( new[] { "[Aspect Code]", "[Aspect Code - Hidden]" }, filtered[2].Select( f => f.Description ) );
        Assert.Same( frames[3], filtered[3].Single() );

        // A woven method shows under its source name; the hidden parameter goes, its parentheses stay.
        Assert.Equal( "App.Cache.Ship()", filtered[4].Single().Description );
    }

    [Fact]
    public void TheMoveNextMethodOfAnAsyncStateMachineAndItsKickOffMethodFindEachOther()
    {
        var metadata = new Metadata();
        var cache = metadata.AddType( 0x02000002, "App.Cache" );
        // The state machine is nested in App.Cache, so its reflection name is
        // App.Cache+<GetAsync>d__3, the string the attribute on GetAsync carries.
        var stateMachine = metadata.AddType( 0x02000003, "<GetAsync>d__3", cache );
        var getAsync = metadata.AddMethod( 0x06000001, "GetAsync", cache, (_asyncStateMachine, Metadata.StringArgument( "App.Cache+<GetAsync>d__3" )) );
        var moveNext = metadata.AddMethod( 0x06000002, "MoveNext", stateMachine );
        var (_, module) = CreateDebuggee( metadata );

        // Assert.Same below requires the provider to hand out one object per method token.
        var moveNextMethod = GetMethod( module, moveNext );
        var kickOffMethod = GetMethod( module, getAsync );

        Assert.True( moveNextMethod.IsAsyncMoveNextMethod );
        Assert.Same( kickOffMethod, moveNextMethod.AsyncKickOffMethod );
        Assert.Same( moveNextMethod, kickOffMethod.AsyncMoveNextMethod );
        // The full name joins nested types with '+' and adds the method after '.'.
        Assert.Equal( "App.Cache+<GetAsync>d__3.MoveNext", moveNextMethod.FullName );
    }

    [Fact]
    public void TheSequencePointsOfAMethodComeFromTheDebuggeeSideByCustomMessage()
    {
        var metadata = new Metadata();
        var method = metadata.AddMethod( 0x06000001, "Get", metadata.AddType( 0x02000002, "App.Cache" ) );
        var (_, module) = CreateDebuggee( metadata );
        GetMethodSequencePointsRequest? request = null;

        // HigherHandler answers the custom message sent toward the debuggee side. It records the
        // request and replies with four points, serialized under the same connection, process,
        // source and message code.
        DkmCustomMessage.HigherHandler = message =>
        {
            request = message.DeserializeParameter<GetMethodSequencePointsRequest>();

            // Points sit at IL offsets 0, 2, 8 and 15; the one at 0 is hidden.
            var points = new[]
            {
                new SequencePoint( 0, "Cache.cs", SequencePoint.Hidden, 0, SequencePoint.Hidden, 0 ),
                new SequencePoint( 2, "Cache.cs", 10, 9, 10, 20 ),
                new SequencePoint( 8, "Cache.cs", 11, 9, 11, 30 ),
                new SequencePoint( 15, "Cache.cs", 12, 5, 12, 6 )
            };

            return CustomMessageHelper.CreateSerializedMessage( message.Connection, message.Process, message.SourceId, message.MessageCode, new GetMethodSequencePointsResponse( points ) );
        };

        var sequencePoints = GetMethod( module, method ).SequencePoints;

        // The request names the method by token and the module by MVID.
        Assert.Equal( (int) method, request!.MethodToken );
        Assert.Equal( module.Mvid, request.ModuleMvid );
        Assert.Equal( 11, sequencePoints.GetActiveSequencePoint( 14 )!.Value.StartLine );
        Assert.Equal( 12, sequencePoints.GetActiveSequencePoint( 40 )!.Value.StartLine );
        // Offset 1 comes before the only point at 2, so no point is active.
        Assert.Null( new SequencePointSet( new[] { new SequencePoint( 2, "Cache.cs", 10, 9, 10, 20 ) } ).GetActiveSequencePoint( 1 ) );
        Assert.Equal( 10, sequencePoints.FindFirstNonHiddenSequencePoint()!.Value.StartLine );
    }

    [Fact]
    public void TheExceptionsTrackedInNestedScopesAreThrownTogetherWhenTheOutermostScopeCloses()
    {
        // The outer scope is kept in a variable so its Dispose can be observed throwing.
        var outer = ExceptionTracker.OpenScope();
        ExceptionTracker.Track( new InvalidOperationException( "first" ) );

        // Closing the inner scope does not throw; its exception waits for the outer one.
        using ( ExceptionTracker.OpenScope() )
        {
            ExceptionTracker.Track( new ArgumentException( "second" ) );
        }

        // Disposing the outermost scope throws one TrackedAggregateException holding every tracked
        // exception.
        var exception = Assert.Throws<TrackedAggregateException>( () => outer.Dispose() );

        // Inner exceptions keep the order in which they were tracked, across scopes.
        Assert.Equal( new[] { "first", "second" }, exception.InnerExceptions.Select( e => e.Message ) );
        // With no scope open, Track throws the exception itself.
        Assert.Throws<ArgumentException>( () => ExceptionTracker.Track( new ArgumentException( "outside" ) ) );
    }
}
