/*
 * Describes one sequence point, which maps an IL offset to a span of source text, as an immutable
 * serializable value compared field by field. Special points are marked by storing one of the
 * constants below in StartLine in place of a real line number. The Is methods and ToString test
 * StartLine against these constants.
 */
using System;


namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    [Serializable]
    public struct SequencePoint : IEquatable<SequencePoint>
    {
        /// <summary>
        /// These are marker values compared against StartLine, not real line numbers.
        /// </summary>
        public const int Hidden = 0xFEEFEE;
        public const int Trampoline = 0xFEEFED;
        public const int Binding = 0xFEEFEC;
        public const int StepInto = 0xFEEFEB;
        public const int StepOut = 0xFEEFEA;
        public const int Finally = 0xFEEFE9;
        public const int TrampolineWithFinally = 0xFEEFE8;

        /// <summary>
        /// This is the IL offset in the method body where the point begins; SequencePointSet
        /// expects points sorted by it.
        /// </summary>
        public readonly int Offset;
        public readonly string Document;
        public readonly int StartLine;
        public readonly int StartColumn;
        public readonly int EndLine;
        public readonly int EndColumn;

        public SequencePoint(int offset, string document, int startLine, int startColumn, int endLine, int endColumn)
        {
            Offset = offset;
            Document = document;
            StartLine = startLine;
            StartColumn = startColumn;
            EndLine = endLine;
            EndColumn = endColumn;
        }

        public bool IsDebuggerSpecial()
        {
            // The range test comes first, then membership in six of the markers. Hidden is not
            // among them, so a point whose StartLine equals Hidden gives false, while one equal to
            // StepOut gives true.
            return StartLine >= 0xFEEFE0 && StartLine <= 0xFEEFEF &&
                (StartLine == Binding || StartLine == Finally || StartLine == StepInto || StartLine == StepOut ||
                StartLine == Trampoline || StartLine == TrampolineWithFinally);
        }

        public bool IsHidden()
        {
            return StartLine == Hidden;
        }

        public bool IsBinding()
        {
            return StartLine == Binding;
        }

        public bool IsFinally()
        {
            return StartLine == Finally;
        }

        public bool IsStepInto()
        {
            return StartLine == StepInto;
        }

        public bool IsStepOut()
        {
            return StartLine == StepOut;
        }

        public bool IsTrampoline()
        {
            return StartLine == Trampoline;
        }

        public bool IsTrampolineWithFinally()
        {
            return StartLine == TrampolineWithFinally;
        }

        public override string ToString()
        {
            switch (StartLine)
            {
                case Hidden:
                    return "Hidden";

                case Trampoline:
                    return "Trampoline";

                case Binding:
                    return "Binding";

                case StepInto:
                    return "StepInto";

                case StepOut:
                    return "StepOut";

                case Finally:
                    return "Finally";

                case TrampolineWithFinally:
                    return "TrampolineWithFinally";

                default:
                    // Ordinary points print as document and start line, e.g. "a.cs:12", and a null
                    // Document prints as empty, giving ":12".
                    return string.Format("{0}:{1}", Document, StartLine);
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // A boxed SequencePoint is unboxed and compared by value; any other type is unequal.
            if (obj is SequencePoint point)
            {
                return Equals(point);
            }
            else
            {
                return false;
            }
        }

        /// <inheritdoc />
        public bool Equals(SequencePoint other)
        {
            // Document is compared ordinally, and two null documents count as equal.
            return Offset == other.Offset && string.Equals( Document, other.Document ) && StartLine == other.StartLine && StartColumn == other.StartColumn && EndLine == other.EndLine && EndColumn == other.EndColumn;
        }

        public override int GetHashCode()
        {
            // Combines the same six fields that Equals compares, multiplying by 397 and XORing in
            // the next field at each step. Unchecked lets the product wrap, so an Offset of
            // 0x10000000 times 397 overflows without throwing.
            unchecked
            {
                var hashCode = Offset;
                hashCode = ( hashCode * 397 ) ^ ( Document != null ? Document.GetHashCode() : 0 );
                hashCode = ( hashCode * 397 ) ^ StartLine;
                hashCode = ( hashCode * 397 ) ^ StartColumn;
                hashCode = ( hashCode * 397 ) ^ EndLine;
                hashCode = ( hashCode * 397 ) ^ EndColumn;
                return hashCode;
            }
        }
    }
}
