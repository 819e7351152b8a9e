using System;
using System.Runtime.Serialization;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    /// <summary>
    /// An exception can indicate that the code model is to be updated soon and the current operation should be retried.
    /// </summary>
    [Serializable]
    [Immutable]
    [Aggregatable]
    public class TransientCodeModelException : Exception
    {
        /// <summary>
        /// Only a serialization constructor is declared, so code outside derived types cannot
        /// create this exception directly.
        /// </summary>
        public TransientCodeModelException() { }

        public TransientCodeModelException(string message, Exception innerException) : base(message, innerException) { }

        protected TransientCodeModelException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
