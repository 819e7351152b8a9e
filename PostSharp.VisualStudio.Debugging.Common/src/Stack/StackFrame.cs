/*
 * Records one stack frame as an immutable value: the reflected method, the frame base address, and
 * both the IL offset and the native offset within that method.
 */
using PostSharp.VisualStudio.Debugging.Common.Reflection;
using System.Diagnostics.Contracts;

namespace PostSharp.VisualStudio.Debugging.Common.Stack
{
    public readonly struct StackFrame
    {
        public IReflectedMethod Method { get; }

        public long FrameBase { get; }

        public int IlOffset { get; }

        public int NativeOffset { get; }

        /// <summary>
        /// The parameter order puts nativeOffset before ilOffset, unlike the property order, so
        /// positional callers must pass them in this order.
        /// </summary>
        public StackFrame( IReflectedMethod method, long frameBase, int nativeOffset, int ilOffset )
        {
            this.Method = method;
            this.FrameBase = frameBase;
            this.IlOffset = ilOffset;
            this.NativeOffset = nativeOffset;
        }

        /// <summary>
        /// Formats the IL offset as four lowercase hex digits, e.g. offset 26 gives "001a" followed
        /// by the method's text.
        /// </summary>
        public override string ToString() => $"{this.IlOffset:x4} {this.Method}";
    }
}
