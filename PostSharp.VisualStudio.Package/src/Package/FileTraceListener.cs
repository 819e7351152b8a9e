using System;
using System.IO;
using System.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Package.Package;

/// <summary>
/// Synchronized serializes the trace calls and the timer callback, so lines from different threads
/// are never interleaved.
/// </summary>
[Synchronized]
internal class FileTraceListener : TraceSink
{
    [Reference]
    private readonly StreamWriter _writer;

    [Reference]
    private readonly Timer _timer;

    public FileTraceListener()
    {
        // A new GUID in each file name gives every instance its own log file.
        _writer = File.CreateText(Path.Combine(Path.GetTempPath(), $"PostSharp.VisualStudio-{Guid.NewGuid()}.log"));
        // The timer is created without a schedule and started by Change, so OnTimer cannot fire
        // before _writer has been assigned.
        _timer = new Timer(OnTimer);
        _timer.Change(TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(1.0));
    }

    private void OnTimer(object state)
    {
        _writer.Flush();
    }

    /// <summary>
    /// Writes an error message to the trace sink.
    /// </summary>
    /// <param name="format">Message or format string.</param>
    /// <param name="args">Format arguments (they correspond to placeholders in the <paramref name="format" /> string).</param>
    public override void TraceError(string format, params object[] args)
    {
        Write("Error", format, args);
    }

    /// <summary>
    /// Writes an information message to the trace sink.
    /// </summary>
    /// <param name="format">Message or format string.</param>
    /// <param name="args">Format arguments (they correspond to placeholders in the <paramref name="format" /> string).</param>
    public override void TraceInformation(string format, params object[] args)
    {
        Write("Info", format, args);
    }

    /// <summary>
    /// Writes an information message to the trace sink.
    /// </summary>
    /// <param name="message">Message text.</param>
    public override void TraceInformation(string message)
    {
        Write("Info", message, Array.Empty<object>());
    }

    /// <summary>
    /// Writes a warning message to the trace sink.
    /// </summary>
    /// <param name="format">Message or format string.</param>
    /// <param name="args">Format arguments (they correspond to placeholders in the <paramref name="format" /> string).</param>
    public override void TraceWarning(string format, params object[] args)
    {
        Write("Warning", format, args);
    }

    private void Write(string severity, string format, params object[] args)
    {
        _writer.Write(severity);
        _writer.Write(", ");
        _writer.Write(Thread.CurrentThread.ManagedThreadId);
        _writer.Write(" - ");
        if (args != null && args.Length != 0)
        {
            // Formatting only when arguments are given keeps a plain message with literal braces
            // from being parsed as a format string; a null or empty args array writes the text as
            // is.
            _writer.Write(format, args);
        }
        else
        {
            _writer.Write(format);
        }
        _writer.Write(Environment.NewLine);
        // Each line is flushed at once, so the timer flush usually finds nothing pending.
        _writer.Flush();
    }
}
