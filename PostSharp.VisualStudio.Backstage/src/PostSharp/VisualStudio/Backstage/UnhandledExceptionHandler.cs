/*
 * Hooks the app domain's unhandled-exception event and reports exceptions whose stack trace
 * mentions PostSharp frames. For each such exception it bumps the session exception count, flushes
 * feature usage and passes the exception to the exception packager. Nothing is reported until
 * Initialize is called.
 */
using System;
using PostSharp.Settings.Abstractions;

namespace PostSharp.VisualStudio.Backstage
{
    public static class UnhandledExceptionHandler
    {
        public static void Initialize()
        {
            // Calling this twice subscribes the handler twice, so each exception would be reported
            // twice.
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        }

        private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception && IsExceptionReportable(exception))
            {
                SettingsServices.Instance.MetricsUtilities.IncrementExceptionsPerSessionCount();
                SettingsServices.Instance.MetricsUtilities.FlushFeatureUsage(false);
                SettingsServices.Instance.ExceptionPackager.ReportException(exception, AbstractExceptionReportingKind.Unknown);
            }
        }

        public static bool IsExceptionReportable(Exception exception)
        {
            return IsStackTraceReportable(exception.StackTrace);
        }

        public static bool IsStackTraceReportable(string stackTrace)
        {
            // Ordinal search for "at PostSharp"; a null trace makes the comparison false, so
            // exceptions never thrown are not reported.
            return stackTrace?.IndexOf("at PostSharp", StringComparison.Ordinal) >= 0;
        }
    }
}
