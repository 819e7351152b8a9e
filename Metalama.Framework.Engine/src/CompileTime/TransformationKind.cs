using System;

namespace Metalama.Framework.Engine.CompileTime
{
    /// <summary>
    /// What a rewriter does with a node: keep it as it is, or turn it into the code that builds it.
    /// </summary>
    internal enum TransformationKind
    {
        None,
        Transform
    }
}

namespace Metalama.Framework.Engine
{
    /// <summary>
    /// Thrown when the code reaches a state that it assumes impossible.
    /// </summary>
    internal sealed class AssertionFailedException : Exception
    {
        public AssertionFailedException() : base( "Assertion failed." ) { }

        public AssertionFailedException( string message ) : base( message ) { }
    }
}
