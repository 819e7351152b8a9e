/*
 * Routes custom debugger messages: those from this extension's source carrying code 20 are written
 * as a line of output and consumed, while all others are forwarded upward. Failures other than
 * cancellation go to the exception handler and yield null. A second type wraps a debugging
 * server's exception notification and reads its details back through properties.
 */
using System;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.ErrorHandling;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Debugging.Common;
using PostSharp.VisualStudio.Debugging.Common.Diagnostics;

namespace PostSharp.VisualStudio.Debugging.Client
{
    [SafeAsyncInitializedObject]
    internal class DebuggerOutputService : BaseDebuggerService, IDkmCustomMessageCallbackReceiver
    {
        public DkmCustomMessage SendHigher( DkmCustomMessage customMessage )
        {
            try {

                // Both the source id and code 20 must match; only then is Parameter1 cast to
                // string, and a non-string value throws into the catch below.
                if (   customMessage.SourceId == DebuggerExtensionIds.SourceId &&
                       customMessage.MessageCode == 20) {
                    this.WriteLine((string) customMessage.Parameter1);
                    return null;
                }

                return customMessage.SendHigher();
            } catch (Exception e) when ( !( e is OperationCanceledException ) ) {
                ExceptionHandler.OnException( e );
                return null;
            }
        }
    }
}

namespace PostSharp.VisualStudio.Debugging.Client
{
    [Immutable]
    internal class DebuggingServerException : Exception
    {
        [Reference] private readonly ExceptionNotification _notification;

        public DebuggingServerException( ExceptionNotification notification )
        {
            this._notification = notification;
        }

        /// <summary>
        /// These read through the stored notification, so a null notification makes each getter
        /// throw.
        /// </summary>
        public string OriginalTypeFullName => this._notification.ExceptionType;
        public string OriginalStackTrace => this._notification.StackTrace;
        public string SerializedException => this._notification.Description;
    }
}
