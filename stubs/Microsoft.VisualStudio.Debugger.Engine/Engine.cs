// Plain stand-in, written from its callers, for the IDE debugger engine's object model (the Dkm types of
// Microsoft.VisualStudio.Debugger.*). The engine is a host and is not rebuilt: its objects are made by the host
// (here by whoever plays it, such as a test) with the values the extension reads, and the calls that would go
// to the engine (custom messages, frame formatting, the component of the current thread) go to the handlers
// that the host sets.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.DefaultPort;

namespace Microsoft.VisualStudio.Debugger
{
    /// <summary>Data that an extension attaches to an engine object.</summary>
    public abstract class DkmDataItem
    {
    }

    public enum DkmDataCreationDisposition
    {
        CreateNew,
        CreateAlways
    }

    /// <summary>An engine object that can carry data items, one per type.</summary>
    public abstract class DkmDataContainer
    {
        private readonly Dictionary<Type, DkmDataItem> _dataItems = new();

        public T? GetDataItem<T>() where T : DkmDataItem
        {
            lock ( this._dataItems )
            {
                return this._dataItems.TryGetValue( typeof(T), out var item ) ? (T) item : null;
            }
        }

        public void SetDataItem<T>( DkmDataCreationDisposition creationDisposition, T item ) where T : DkmDataItem
        {
            lock ( this._dataItems )
            {
                if ( creationDisposition == DkmDataCreationDisposition.CreateNew && this._dataItems.ContainsKey( typeof(T) ) )
                {
                    throw new DkmException( DkmExceptionCode.E_XAPI_DATA_ITEM_ALREADY_EXISTS );
                }

                this._dataItems[typeof(T)] = item;
            }
        }
    }

    public enum DkmExceptionCode
    {
        E_DBG_ACCESS_DENIED,
        E_XAPI_DATA_ITEM_ALREADY_EXISTS
    }

    public class DkmException : Exception
    {
        public DkmException( DkmExceptionCode code ) : base( $"Debugger engine error {code}." ) => this.Code = code;

        public DkmExceptionCode Code { get; }
    }

    public static class DkmComponentManager
    {
        /// <summary>The component of the engine that the current thread runs in; set by the host.</summary>
        public static Guid CurrentComponentId { get; set; }
    }

    public sealed class DkmEngineSettings
    {
        public bool IsJustMyCodeEnabled { get; set; }
    }

    public class DkmProcess : DkmDataContainer
    {
        public DkmProcess( Guid uniqueId, DkmTransportConnection connection )
        {
            this.UniqueId = uniqueId;
            this.Connection = connection;
        }

        public Guid UniqueId { get; }

        public DkmTransportConnection Connection { get; }

        public DkmEngineSettings EngineSettings { get; } = new();

        public bool IsUnloaded { get; set; }
    }

    public class DkmThread : DkmDataContainer
    {
        private readonly List<DkmStackWalkFrame> _callStack = new();

        public DkmThread( DkmProcess process ) => this.Process = process;

        public DkmProcess Process { get; }

        /// <summary>The frames of the thread, top of the stack first, as the host walked them.</summary>
        public IList<DkmStackWalkFrame> CallStack => this._callStack;

        public DkmStackWalkFrame[] GetCallStack( int maxFrameCount )
            => this._callStack.GetRange( 0, Math.Min( maxFrameCount, this._callStack.Count ) ).ToArray();
    }

    public abstract class DkmRuntimeInstance : DkmDataContainer
    {
        private readonly List<DkmModuleInstance> _modules = new();

        protected DkmRuntimeInstance( DkmProcess process, DkmRuntimeInstanceId id )
        {
            this.Process = process;
            this.Id = id;
        }

        /// <summary>The modules that the runtime instance loaded.</summary>
        public DkmModuleInstance[] GetModuleInstances()
        {
            lock ( this._modules )
            {
                return this._modules.ToArray();
            }
        }

        protected internal void AddModuleInstance( DkmModuleInstance module )
        {
            lock ( this._modules )
            {
                this._modules.Add( module );
            }
        }

        public DkmProcess Process { get; }

        public DkmRuntimeInstanceId Id { get; }
    }

    public readonly struct DkmRuntimeInstanceId
    {
        public DkmRuntimeInstanceId( Guid runtimeType, uint instanceId )
        {
            this.RuntimeType = runtimeType;
            this.InstanceId = instanceId;
        }

        public Guid RuntimeType { get; }

        public uint InstanceId { get; }
    }

    public abstract class DkmModuleInstance : DkmDataContainer
    {
        protected DkmModuleInstance( string name, DkmProcess process )
        {
            this.Name = name;
            this.Process = process;
        }

        public string Name { get; }

        public DkmProcess Process { get; }

        public bool IsUnloaded { get; set; }

        public ulong BaseAddress { get; set; }
    }

    public abstract class DkmInstructionAddress
    {
        protected DkmInstructionAddress( DkmRuntimeInstance runtimeInstance, DkmModuleInstance? moduleInstance )
        {
            this.RuntimeInstance = runtimeInstance;
            this.ModuleInstance = moduleInstance;
        }

        public DkmRuntimeInstance RuntimeInstance { get; }

        public DkmModuleInstance? ModuleInstance { get; }
    }

    /// <summary>
    /// This work list is empty in the stub. The engine's work list, which queues asynchronous
    /// requests until it is executed, has no members here, so handlers that receive it can only
    /// pass it along.
    /// </summary>
    public sealed class DkmWorkList
    {
    }

    public sealed class DkmEventDescriptor
    {
    }

    /// <summary>The descriptor of an event that a component can suppress.</summary>
    public sealed class DkmEventDescriptorS
    {
    }

    /// <summary>
    /// A message between the components of the engine. Sending hands it to the handler that the host set for
    /// that direction, which returns the reply.
    /// </summary>
    public class DkmCustomMessage
    {
        /// <summary>Delivers the messages sent to the components above (the IDE side); set by the host.</summary>
        public static Func<DkmCustomMessage, DkmCustomMessage?>? HigherHandler { get; set; }

        /// <summary>Delivers the messages sent to the components below (the debuggee side); set by the host.</summary>
        public static Func<DkmCustomMessage, DkmCustomMessage?>? LowerHandler { get; set; }

        private DkmCustomMessage( DkmTransportConnection connection, DkmProcess process, Guid sourceId, int messageCode, object? parameter1, object? parameter2 )
        {
            this.Connection = connection;
            this.Process = process;
            this.SourceId = sourceId;
            this.MessageCode = messageCode;
            this.Parameter1 = parameter1;
            this.Parameter2 = parameter2;
        }

        public static DkmCustomMessage Create( DkmTransportConnection connection, DkmProcess process, Guid sourceId, int messageCode, object? parameter1, object? parameter2 )
            => new( connection, process, sourceId, messageCode, parameter1, parameter2 );

        public DkmTransportConnection Connection { get; }

        public DkmProcess Process { get; }

        public Guid SourceId { get; }

        public int MessageCode { get; }

        public object? Parameter1 { get; }

        public object? Parameter2 { get; }

        /// <summary>
        /// Without a handler this stub throws InvalidOperationException. It does not route by
        /// SourceId: the reply is whatever the host's handler returns. The engine's dispatcher
        /// instead delivers the message to the component whose id is SourceId.
        /// </summary>
        public DkmCustomMessage? SendHigher() => ( HigherHandler ?? throw new InvalidOperationException( "No component above receives messages." ) )( this );

        public DkmCustomMessage? SendLower() => ( LowerHandler ?? throw new InvalidOperationException( "No component below receives messages." ) )( this );
    }

    [Flags]
    public enum DkmStackWalkFrameFlags
    {
        None = 0,
        NonuserCode = 0x1,
        TopOfStack = 0x4
    }

    public sealed class DkmFrameRegisters
    {
    }

    public sealed class DkmStackWalkFrameAnnotation
    {
    }

    public class DkmStackWalkFrame
    {
        protected DkmStackWalkFrame(
            DkmThread thread,
            DkmInstructionAddress? instructionAddress,
            ulong frameBase,
            uint frameSize,
            DkmStackWalkFrameFlags flags,
            string? description,
            DkmFrameRegisters? registers,
            ReadOnlyCollection<DkmStackWalkFrameAnnotation>? annotations )
        {
            this.Thread = thread;
            this.InstructionAddress = instructionAddress;
            this.FrameBase = frameBase;
            this.FrameSize = frameSize;
            this.Flags = flags;
            this.Description = description;
            this.Registers = registers;
            this.Annotations = annotations;
        }

        public static DkmStackWalkFrame Create(
            DkmThread thread,
            DkmInstructionAddress? instructionAddress,
            ulong frameBase,
            uint frameSize,
            DkmStackWalkFrameFlags flags,
            string? description,
            DkmFrameRegisters? registers,
            ReadOnlyCollection<DkmStackWalkFrameAnnotation>? annotations )
            => new( thread, instructionAddress, frameBase, frameSize, flags, description, registers, annotations );

        public DkmThread Thread { get; }

        public DkmProcess Process => this.Thread.Process;

        public DkmRuntimeInstance? RuntimeInstance => this.InstructionAddress?.RuntimeInstance;

        public DkmInstructionAddress? InstructionAddress { get; }

        public ulong FrameBase { get; }

        public uint FrameSize { get; }

        public DkmStackWalkFrameFlags Flags { get; }

        public string? Description { get; }

        public DkmFrameRegisters? Registers { get; }

        public ReadOnlyCollection<DkmStackWalkFrameAnnotation>? Annotations { get; }

        /// <summary>
        /// Formats the frame the way the call stack window shows it. The engine formats it from the symbols of
        /// the method; here the host's text for the frame is its name.
        /// </summary>
        public DkmStackFrame Format( DkmInspectionSession inspectionSession, DkmFrameFormatOptions formatOptions )
            => DkmStackFrame.Create( this, formatOptions, default, this.Description ?? throw new DkmException( DkmExceptionCode.E_DBG_ACCESS_DENIED ), null, null );
    }

    public sealed class DkmInspectionSession
    {
    }

    public sealed class DkmFrameFormatOptions
    {
    }

    public readonly struct DkmCompilerId
    {
    }

    public sealed class DkmSourcePosition
    {
    }
}

namespace Microsoft.VisualStudio.Debugger.DefaultPort
{
    public sealed class DkmTransportConnection
    {
    }
}

namespace Microsoft.VisualStudio.Debugger.CallStack
{
    public sealed class DkmStackContext : DkmDataContainer
    {
        public DkmStackContext( DkmThread thread, DkmInspectionSession inspectionSession, DkmFrameFormatOptions formatOptions )
        {
            this.Thread = thread;
            this.InspectionSession = inspectionSession;
            this.FormatOptions = formatOptions;
        }

        public DkmThread Thread { get; }

        public DkmInspectionSession InspectionSession { get; }

        public DkmFrameFormatOptions FormatOptions { get; }
    }

    /// <summary>A frame as the call stack window shows it: its name is its description.</summary>
    public sealed class DkmStackFrame : DkmStackWalkFrame
    {
        private DkmStackFrame( DkmStackWalkFrame frame, DkmCompilerId compilerId, string frameName, string? returnType, DkmSourcePosition? sourcePosition )
            : base( frame.Thread, frame.InstructionAddress, frame.FrameBase, frame.FrameSize, frame.Flags, frameName, frame.Registers, frame.Annotations )
        {
            this.CompilerId = compilerId;
            this.ReturnType = returnType;
            this.SourcePosition = sourcePosition;
        }

        public static DkmStackFrame Create(
            DkmStackWalkFrame frame,
            DkmFrameFormatOptions formatOptions,
            DkmCompilerId compilerId,
            string frameName,
            string? returnType,
            DkmSourcePosition? sourcePosition )
            => new( frame, compilerId, frameName, returnType, sourcePosition );

        public DkmCompilerId CompilerId { get; }

        public string FrameName => this.Description!;

        public string? ReturnType { get; }

        public DkmSourcePosition? SourcePosition { get; }
    }
}

namespace Microsoft.VisualStudio.Debugger.Clr
{
    public readonly struct DkmClrMethodId
    {
        public DkmClrMethodId( int token, uint version )
        {
            this.Token = token;
            this.Version = version;
        }

        public int Token { get; }

        public uint Version { get; }
    }

    public sealed class DkmClrRuntimeInstance : DkmRuntimeInstance
    {
        private readonly object? _corProcess;

        /// <param name="corProcess">The debuggee's ICorDebugProcess; null where the component cannot reach it (the IDE side).</param>
        public DkmClrRuntimeInstance( DkmProcess process, DkmRuntimeInstanceId id, object? corProcess ) : base( process, id ) => this._corProcess = corProcess;

        public object GetCorProcess() => this._corProcess ?? throw new DkmException( DkmExceptionCode.E_DBG_ACCESS_DENIED );
    }

    public sealed class DkmClrAppDomain
    {
        public DkmClrAppDomain( int id ) => this.Id = id;

        public int Id { get; }
    }

    [Flags]
    public enum DkmClrModuleFlags
    {
        None = 0
    }

    [Flags]
    public enum DkmModuleFlags
    {
        None = 0
    }

    public enum DkmClrModuleMemoryLayout
    {
        Unknown,
        Flat,
        Mapped
    }

    public sealed class DkmClrModuleInstance : DkmModuleInstance
    {
        private readonly Func<object> _metadataImport;

        /// <param name="metadataImport">Gives the module's metadata import (IMetaDataImport), a new reference on each call.</param>
        public DkmClrModuleInstance( string name, DkmClrRuntimeInstance runtimeInstance, DkmClrAppDomain? appDomain, Guid mvid, Func<object> metadataImport )
            : base( name, runtimeInstance.Process )
        {
            this.RuntimeInstance = runtimeInstance;
            this.AppDomain = appDomain;
            this.Mvid = mvid;
            this._metadataImport = metadataImport;
            runtimeInstance.AddModuleInstance( this );
        }

        public DkmClrRuntimeInstance RuntimeInstance { get; }

        public DkmClrAppDomain? AppDomain { get; }

        public Guid Mvid { get; }

        public DkmClrModuleFlags ClrFlags { get; set; }

        public DkmModuleFlags Flags { get; set; }

        public DkmClrModuleMemoryLayout MemoryLayout { get; set; }

        public object GetMetaDataImport() => this._metadataImport();
    }

    public sealed class DkmClrInstructionAddress : DkmInstructionAddress
    {
        private DkmClrInstructionAddress( DkmClrRuntimeInstance runtimeInstance, DkmClrModuleInstance moduleInstance, DkmClrMethodId methodId, uint nativeOffset, uint ilOffset )
            : base( runtimeInstance, moduleInstance )
        {
            this.MethodId = methodId;
            this.NativeOffset = nativeOffset;
            this.ILOffset = ilOffset;
        }

        /// <summary>
        /// This stub drops the cpuInstruction argument. The real DkmClrInstructionAddress keeps it
        /// and exposes it through its CPUInstruction property.
        /// </summary>
        public static DkmClrInstructionAddress Create(
            DkmClrRuntimeInstance runtimeInstance,
            DkmClrModuleInstance moduleInstance,
            DkmClrMethodId methodId,
            uint nativeOffset,
            uint ilOffset,
            object? cpuInstruction )
            => new( runtimeInstance, moduleInstance, methodId, nativeOffset, ilOffset );

        public new DkmClrRuntimeInstance RuntimeInstance => (DkmClrRuntimeInstance) base.RuntimeInstance;

        public new DkmClrModuleInstance ModuleInstance => (DkmClrModuleInstance) base.ModuleInstance!;

        public DkmClrMethodId MethodId { get; }

        public uint NativeOffset { get; }

        public uint ILOffset { get; }
    }
}

namespace Microsoft.VisualStudio.Debugger.ComponentInterfaces
{
    public interface IDkmCallStackFilter
    {
        DkmStackWalkFrame[]? FilterNextFrame( DkmStackContext stackContext, DkmStackWalkFrame input );
    }

    public interface IDkmCustomMessageCallbackReceiver
    {
        DkmCustomMessage? SendHigher( DkmCustomMessage customMessage );
    }

    public interface IDkmProcessCreateNotification
    {
        void OnProcessCreate( DkmProcess process, DkmWorkList workList, DkmEventDescriptor eventDescriptor );
    }

    public interface IDkmModuleInstanceLoadNotification
    {
        void OnModuleInstanceLoad( DkmModuleInstance moduleInstance, DkmWorkList workList, DkmEventDescriptorS eventDescriptor );
    }

    public interface IDkmProcessExitNotification
    {
        void OnProcessExit( DkmProcess process, int exitCode, DkmEventDescriptor eventDescriptor );
    }
}
