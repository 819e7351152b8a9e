/*
 * Wraps reads from the EnvDTE code model so that their failures become
 * TransientCodeModelException, or null for start points. Callers can then treat code-model errors
 * as temporary.
 */
using EnvDTE;
using EnvDTE80;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Package.Utils
{
    public static class CodeElementExtensions
    {
        public static int GetSafeCount(this CodeElements codeElements)
        {
            // Reading Count can throw; any failure is traced and rethrown as
            // TransientCodeModelException.
            return WrapByTransientCodeModelExceptionHandler(() => codeElements.Count);
        }

        [DebuggerStepThrough]
        public static TextPoint GetStartTextPointStepOver(this CodeElement codeElement, EnvDTE.vsCMPart part)
        {
            // Any failure returns null. DebuggerStepThrough keeps the debugger from stepping into
            // this method.
            try
            {
                return codeElement.GetStartPoint(part);
            }
            catch (Exception)
            {
                // The trace itself reads Name and Kind, which can throw again. That second failure
                // is swallowed so the method still returns null.
                try
                {
                    TraceUtility.TraceError("GetStartTextPointStepOver: cannot get the start point of {0} ({1}).", codeElement.Name, codeElement.Kind);
                }
                catch
                {
                }
                return null;
            }
        }

        public static IList<CodeElement> GetSafeEnumerable(this CodeElements codeElements)
        {
            return GetSafeEnumerable<CodeElement>(codeElements);
        }

        public static IList<T> GetSafeEnumerable<T>(this CodeElements codeElements)
        {
            try
            {
                // The count only sets the initial capacity. If reading it fails, the outer catch
                // replaces that exception too.
                var list = new List<T>(GetSafeCount(codeElements));
                var enumerator = codeElements.GetEnumerator();
                if (enumerator != null)
                    while (enumerator.MoveNext())
                        list.Add((T)enumerator.Current);
                return list;
            }
            catch
            {
                // Every failure, including a failed cast of an element to T, becomes a
                // TransientCodeModelException that does not carry the original exception.
                throw new TransientCodeModelException();
            }
        }

        /// <summary>
        /// Traces the message and stack trace of any exception before wrapping it. The original is
        /// kept as the inner exception.
        /// </summary>
        static T WrapByTransientCodeModelExceptionHandler<T>(Func<T> wrappedFunc)
        {
            try
            {
                return wrappedFunc();
            }
            catch (Exception ex)
            {
                TraceUtility.TraceError(ex.ToString());
                TraceUtility.TraceInformation(ex.StackTrace);
                throw new TransientCodeModelException(ex.Message, ex);
            }
        }

        public static CodeTypeRef GetTypeSafe(this CodeParameter parameter)
        {
            return WrapByTransientCodeModelExceptionHandler(() => parameter.Type);
        }

        public static CodeTypeRef GetTypeSafe(this CodeVariable variable)
        {
            try
            {
                // Unlike the parameter overload, only COMException is converted here; other
                // exceptions pass through unchanged and are not traced.
                return variable.Type;
            }
            catch (COMException ex)
            {
                throw new TransientCodeModelException(ex.Message, ex);
            }
        }

        public static CodeTypeRef GetTypeSafe(this CodeProperty property)
        {
            try
            {
                return property.Type;
            }
            catch (COMException ex)
            {
                throw new TransientCodeModelException(ex.Message, ex);
            }
        }

        public static CodeTypeRef GetTypeSafe(this CodeEvent @event)
        {
            try
            {
                return @event.Type;
            }
            catch (COMException ex)
            {
                throw new TransientCodeModelException(ex.Message, ex);
            }
        }
    }
}
