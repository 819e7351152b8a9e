using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Telemetry;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.Settings.ErrorHandling;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Debugging.Common;
using PostSharp.VisualStudio.Debugging.Common.Diagnostics;
using PostSharp.VisualStudio.Debugging.Common.Messaging;
using PostSharp.VisualStudio.Debugging.Common.Options;
using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Debugging.Client
{
    /// <summary>
    /// A debugger service that runs in the debuggee process (i.e. receives callbacks) and relays messages to the VSIX.
    /// 
    /// This service may be loaded into several application domains. It relays messages of interest to all of them. Methods
    /// from <see cref="IDkmProcessCreateNotification"/> for instance are called by the first<see cref = "AppDomain" /> to load it. When the
    /// second<see cref = "AppDomain" /> is loaded, it receives the callback as the first AppDomain has told to OOP to reload
    /// the service into all AppDomain.
    /// </summary>
    [SafeAsyncInitializedObject]
    internal class ProcessMonitorDebuggerService : BaseDebuggerService, IDkmProcessCreateNotification, IDkmProcessExitNotification,
                                                   IDkmCustomMessageCallbackReceiver
    {
        /// <summary>
        /// Keyed by DkmProcess.UniqueId. Add in OnProcessCreate throws on a duplicate id, so each
        /// process must be created once per service instance before it is removed on exit.
        /// </summary>
        private readonly Dictionary<Guid, DkmProcess> _processes = new();

        protected override void OnDebuggerOptionsChanged()
        {
            foreach ( var process in this._processes.Values )
            {
                // Processes that have unloaded but whose exit has not yet removed them are
                // skipped, so options are sent only to live processes.
                if ( !process.IsUnloaded )
                {
                    this.SendStepperOptions( process );
                    this.SendInspectionQueryOptions( process );
                    this.SendDebugTraceManagerOptions( process );
                }
            }
        }

        private void SendStepperOptions( DkmProcess process )
        {
            // Options are also sent on process creation, possibly before settings are cached; in
            // that case nothing is sent and the later options-changed callback delivers them.
            if ( this.CachedDebuggerOptions == null )
            {
                // It if not loaded, we don't need it anyway.
                return;
            }

            // Flags are combined bitwise and sent as the integer parameter, e.g. step-over aspects
            // plus extensions disabled carries both bits in one value.
            var descriptor = StepperOptions.None;

            if ( this.CachedDebuggerOptions.StepOverAspects )
            {
                descriptor |= StepperOptions.PerformStepOverAspects;
            }

            if ( this.CachedDebuggerOptions.DebuggerExtensionsDisabled )
            {
                descriptor |= StepperOptions.DebuggerExtensionsDisabled;
            }

            var message = DkmCustomMessage.Create( process.Connection, process, DebuggerExtensionIds.SourceId, (int) StepperMessageCodes.OptionsChanged, (int) descriptor, null );

            try
            {
                // We need to use SendLower to reach the server.
                message.SendLower();
            }
            catch ( Exception ex )
            {
                // A failed send is logged and swallowed so that one process cannot stop options
                // from reaching the other processes in the loop.
                this.WriteLine( "Exception thrown when sending options to StepperDebuggerService: {0}.", ex.ToString() );
            }
        }

        private void SendInspectionQueryOptions( DkmProcess process )
        {
            if ( this.CachedDebuggerOptions == null )
            {
                // It if not loaded, we don't need it anyway.
                return;
            }

            var descriptor = InspectionQueryOptions.None;

            if ( this.CachedDebuggerOptions.AllowDebuggedProcessInterop )
            {
                descriptor |= InspectionQueryOptions.AllowDebuggedProcessInterop;
            }

            if ( this.CachedDebuggerOptions.DebuggerExtensionsDisabled )
            {
                descriptor |= InspectionQueryOptions.DebuggerExtensionsDisabled;
            }

            var message = DkmCustomMessage.Create( process.Connection, process, DebuggerExtensionIds.SourceId, (int) InspectionQueryMessageCodes.OptionsChanged, (int) descriptor, null );

            try
            {
                // We need to use SendLower to reach the server.
                message.SendLower();
            }
            catch ( Exception ex )
            {
                this.WriteLine( "Exception thrown when sending options to InspectionQueryProcessor: {0}.", ex.ToString() );
            }
        }

        private void SendDebugTraceManagerOptions( DkmProcess process )
        {
            if ( this.CachedDebuggerOptions == null )
            {
                // It if not loaded, we don't need it anyway.
                return;
            }

            var descriptor = DebuggerTraceManagerOptions.None;

            if ( this.CachedDebuggerOptions.DebuggerTraceWindow )
            {
                descriptor |= DebuggerTraceManagerOptions.DebuggerTraceWindow;
            }

            var message = DkmCustomMessage.Create( process.Connection, process, DebuggerExtensionIds.SourceId, (int) DebugTraceMessageCodes.OptionsChanged, (int) descriptor, null );

            try
            {
                // We need to use SendLower to reach the server.
                message.SendLower();
            }
            catch ( Exception ex )
            {
                this.WriteLine( "Exception thrown when sending options to DebuggerTraceManager: {0}.", ex.ToString() );
            }
        }

        void IDkmProcessCreateNotification.OnProcessCreate( DkmProcess process, DkmWorkList workList, DkmEventDescriptor eventDescriptor )
        {
            // Registered before sending so that a settings change arriving later also reaches this
            // process.
            this._processes.Add( process.UniqueId, process );
            this.SendStepperOptions( process );
            this.SendInspectionQueryOptions( process );
            this.SendDebugTraceManagerOptions( process );
        }

        void IDkmProcessExitNotification.OnProcessExit( DkmProcess process, Int32 exitCode, DkmEventDescriptor eventDescriptor )
        {
            try
            {
                // process.UniqueId can throw ObjectDisposedException here, which the fallback
                // below handles by matching the process object by reference.
                this._processes.Remove( process.UniqueId );
            }
            catch ( ObjectDisposedException )
            {
                // This is a bug in DKM, or a strange way of doing things. But when process.UniqueId throws,
                // we need to iterate to find the Guid key corresponding to a process.
                Guid? itemToRemove = null;

                foreach ( var item in this._processes )
                {
                    if ( ReferenceEquals( item.Value, process ) )
                    {
                        itemToRemove = item.Key;

                        break;
                    }
                }

                // If no entry matches by reference, the process was never registered and there is
                // nothing to remove.
                if ( itemToRemove != null )
                {
                    this._processes.Remove( itemToRemove.Value );
                }
            }
        }

        DkmCustomMessage IDkmCustomMessageCallbackReceiver.SendHigher( DkmCustomMessage customMessage )
        {
            try
            {
                // Messages from other sources, and codes this service does not handle, are passed
                // up unchanged.
                if ( customMessage.SourceId == DebuggerExtensionIds.SourceId )
                {
                    switch ( customMessage.MessageCode )
                    {
                        case (int) DebugTraceMessageCodes.ExceptionReported:

                            // For backward compatibility, this message code retains "Exception" in its name,
                            // but this is actually telemetry.

                            try
                            {
                                return this.ProcessExceptionNotification( customMessage );
                            }
                            catch ( Exception ex )
                            {
                                // A failed report returns null instead of propagating, so an error
                                // in reporting cannot disturb message dispatch.
                                this.WriteLine( "Exception thrown when handling exception notification: {0}.", ex.ToString() );

                                return null;
                            }

                        default:
                            return customMessage.SendHigher();
                    }
                }

                return customMessage.SendHigher();
            }
            catch ( Exception ex ) when (!(ex is OperationCanceledException))
            {
                ExceptionHandler.OnException( ex );

                return null;
            }
        }

        private DkmCustomMessage ProcessExceptionNotification( DkmCustomMessage customMessage )
        {
            var serializedException = CustomMessageHelper.DeserializeParameter<ExceptionNotification>( customMessage );
            // Wraps the deserialized notification so the reporter can treat it as an Exception;
            // the adapter supplies its original type, stack trace and serialized form.
            var debuggingServerException = new DebuggingServerException( serializedException );
            var exceptionAdapter = new DebuggingServerExceptionAdapter();

            var reporter = BackstageServiceFactory.ServiceProvider.GetRequiredBackstageService<IExceptionReporter>();
            reporter.ReportException( debuggingServerException, ExceptionReportingKind.Exception, null, exceptionAdapter );

            // The reply reuses the same message code with no parameters and acts as an
            // acknowledgement to the sender.
            return DkmCustomMessage.Create( customMessage.Connection,
                                            customMessage.Process,
                                            customMessage.SourceId,
                                            (int) DebugTraceMessageCodes.ExceptionReported,
                                            null,
                                            null );
        }
    }
}
