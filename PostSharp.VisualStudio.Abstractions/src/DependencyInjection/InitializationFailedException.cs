/*
 * Reports a failed package initialization with a fixed message, keeping the underlying exception
 * as the inner exception.
 */
using System;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection;

public class InitializationFailedException : Exception
{
    /// <summary>
    /// The message is always the same, so specifics come only from cause.
    /// </summary>
    public InitializationFailedException( Exception cause ) : base(
        "PostSharp package initialization failed. See inner exception for details.", cause )
    {
    }
}
