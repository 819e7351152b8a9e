using System;

namespace PostSharp.VisualStudio.Abstractions
{
    /// <summary>
    /// Thrown when the extension finds itself in a state that its code rules out.
    /// </summary>
    public class VsxAssertionFailedException : Exception
    {
        public VsxAssertionFailedException( string message ) : base( message ) { }
    }
}
