using System;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.VisualStudio.Debugging.Common.Utils;

namespace PostSharp.VisualStudio.Debugging.Common
{
    public static class DebuggerExtensionIds
    {
        /// <summary>The source of the custom messages that the components of the extension send each other.</summary>
        public static readonly Guid SourceId = new( "5cbda269-7c3f-444f-b8dc-b4341bab017f" );
    }

    /// <summary>
    /// An exception of the debuggee-side component, sent to the IDE to be reported there.
    /// </summary>
    [Serializable]
    public sealed class ExceptionNotification
    {
        public ExceptionNotification( string exceptionType, string stackTrace, string description )
        {
            this.ExceptionType = exceptionType;
            this.StackTrace = stackTrace;
            this.Description = description;
        }

        public string ExceptionType { get; }

        public string StackTrace { get; }

        /// <summary>The exception as the reporting pipeline serializes it.</summary>
        public string Description { get; }
    }

    /// <summary>
    /// Watches the modules that the debuggee loads and records, per process, when the aspect framework's
    /// library is loaded: until then, the methods of the process carry none of the weaver's attributes.
    /// </summary>
    public abstract class ModuleInstanceLoadWatcherBase : IDkmModuleInstanceLoadNotification
    {
        void IDkmModuleInstanceLoadNotification.OnModuleInstanceLoad( DkmModuleInstance moduleInstance, DkmWorkList workList, DkmEventDescriptorS eventDescriptor )
        {
            if ( moduleInstance is DkmClrModuleInstance clrModule && clrModule.IsPostSharpDll() && !this.GetMainModuleLoaded( clrModule.Process ) )
            {
                this.SetMainModuleLoaded( clrModule.Process );
            }
        }

        /// <summary>Whether the main module of the process has been loaded.</summary>
        protected abstract bool GetMainModuleLoaded( DkmProcess process );

        /// <summary>Records that the main module of the process has been loaded.</summary>
        protected abstract void SetMainModuleLoaded( DkmProcess process );
    }

    public static class DkmFrameExtensions
    {
        /// <summary>Formats the frame as the call stack shows it, or gives null when the engine cannot.</summary>
        public static DkmStackFrame? FormatSafe( this DkmStackWalkFrame frame, DkmInspectionSession inspectionSession, DkmFrameFormatOptions formatOptions )
        {
            try
            {
                return frame.Format( inspectionSession, formatOptions );
            }
            catch ( DkmException )
            {
                return null;
            }
        }
    }
}

namespace PostSharp.VisualStudio.Debugging.Common.Options
{
    /// <summary>The options that the IDE sends to the stepper of the debuggee-side component.</summary>
    [Flags]
    public enum StepperOptions
    {
        None = 0,
        PerformStepOverAspects = 1,
        DebuggerExtensionsDisabled = 2
    }

    [Flags]
    public enum InspectionQueryOptions
    {
        None = 0,
        AllowDebuggedProcessInterop = 1,
        DebuggerExtensionsDisabled = 2
    }

    [Flags]
    public enum DebuggerTraceManagerOptions
    {
        None = 0,
        DebuggerTraceWindow = 1
    }

    /// <summary>
    /// The message codes of the components, each distinct within <see cref="DebuggerExtensionIds.SourceId"/>:
    /// 10 asks for the sequence points of a method and 20 carries a line for the output window.
    /// </summary>
    public enum StepperMessageCodes
    {
        OptionsChanged = 1
    }

    public enum InspectionQueryMessageCodes
    {
        OptionsChanged = 2
    }

    public enum DebugTraceMessageCodes
    {
        OptionsChanged = 3,
        ExceptionReported = 4
    }
}

namespace PostSharp.VisualStudio.Debugging.Common.Messaging
{
    using PostSharp.VisualStudio.Debugging.Common.Reflection;

    /// <summary>Asks the debuggee-side component for the sequence points of a method.</summary>
    [Serializable]
    public sealed class GetMethodSequencePointsRequest
    {
        public GetMethodSequencePointsRequest( uint runtimeInstanceId, int appDomainId, Guid moduleMvid, ulong moduleBaseAddress, int methodToken )
        {
            this.RuntimeInstanceId = runtimeInstanceId;
            this.AppDomainId = appDomainId;
            this.ModuleMvid = moduleMvid;
            this.ModuleBaseAddress = moduleBaseAddress;
            this.MethodToken = methodToken;
        }

        public uint RuntimeInstanceId { get; }

        public int AppDomainId { get; }

        public Guid ModuleMvid { get; }

        public ulong ModuleBaseAddress { get; }

        public int MethodToken { get; }
    }

    [Serializable]
    public sealed class GetMethodSequencePointsResponse
    {
        public GetMethodSequencePointsResponse( SequencePoint[]? sequencePoints ) => this.SequencePoints = sequencePoints;

        /// <summary>The sequence points ordered by IL offset; null when the method has none.</summary>
        public SequencePoint[]? SequencePoints { get; }
    }
}

namespace PostSharp.VisualStudio.Debugging.Common.Diagnostics
{
    using System.Diagnostics;

    /// <summary>
    /// The trace of the debugger components, written to the trace listeners once enabled. Each thread has the
    /// context of the engine call it serves.
    /// </summary>
    public sealed class DebuggerTrace
    {
        [ThreadStatic]
        private static DebuggerTrace? _current;

        private static volatile bool _isEnabled;

        private readonly string _prefix;

        private DebuggerTrace( string prefix ) => this._prefix = prefix;

        /// <summary>The trace of the current thread; null when tracing is off or no context is set.</summary>
        public static DebuggerTrace? Current => _current;

        public static void Enable() => _isEnabled = true;

        public static void SetContext( DkmRuntimeInstance? runtimeInstance, DkmThread? thread, string? componentName = null )
            => _current = _isEnabled && runtimeInstance != null ? new DebuggerTrace( $"[{componentName}] {runtimeInstance.Process.UniqueId}: " ) : null;

        public void Info( string message ) => Trace.WriteLine( this._prefix + message );

        public void Error( string message ) => Trace.TraceError( this._prefix + message );
    }
}

namespace PostSharp.VisualStudio.Debugging.Common.ExceptionTracking
{
    using System.Collections.Generic;
    using System.Runtime.ExceptionServices;

    /// <summary>
    /// Collects the exceptions that a piece of work meets without stopping, and throws them together when the
    /// outermost scope of the thread closes.
    /// </summary>
    public static class ExceptionTracker
    {
        [ThreadStatic]
        private static List<Exception>? _exceptions;

        [ThreadStatic]
        private static int _depth;

        public static ExceptionTrackingScope OpenScope()
        {
            if ( _depth++ == 0 )
            {
                _exceptions = new List<Exception>();
            }

            return new ExceptionTrackingScope();
        }

        /// <summary>Records the exception in the open scope; without a scope, throws it at once.</summary>
        public static void Track( Exception exception )
        {
            if ( _depth == 0 )
            {
                ExceptionDispatchInfo.Capture( exception ).Throw();
            }

            _exceptions!.Add( exception );
        }

        internal static void CloseScope()
        {
            if ( --_depth > 0 )
            {
                return;
            }

            var exceptions = _exceptions;
            _exceptions = null;

            if ( exceptions is { Count: > 0 } )
            {
                throw new TrackedAggregateException( exceptions );
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}
