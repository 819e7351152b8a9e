namespace PostSharp.VisualStudio.Abstractions.View
{
    /// <summary>
    /// The pane of the Output window where the debugger components write their diagnostics.
    /// </summary>
    public interface IDebuggerOutputWindow
    {
        /// <summary>Writes a line, formatted with <paramref name="args"/> when there are any.</summary>
        void WriteLine( string format, params object[] args );
    }
}
