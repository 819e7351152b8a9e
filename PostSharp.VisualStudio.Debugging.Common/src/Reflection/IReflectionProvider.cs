using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    /// <summary>
    /// The metadata of the modules of one runtime instance of the debuggee, read through the debugger.
    /// </summary>
    public interface IReflectionProvider
    {
        IRuntimeInstance RuntimeInstance { get; }

        IReflectedModule GetModule( IRuntimeModuleInstance runtimeModule );

        /// <summary>The module of the core library, or null while it is not loaded.</summary>
        IReflectedModule? GetCoreModule();

        /// <summary>The module of the aspect framework's library, or null while it is not loaded.</summary>
        IReflectedModule? GetPostSharpModule();
    }

    public interface IReflectedModule
    {
        IRuntimeModuleInstance RuntimeModuleInstance { get; }

        IRuntimeInstance RuntimeInstance { get; }

        string Name { get; }

        /// <summary>Finds a type by its full name, nested types separated by '+'.</summary>
        IReflectedType? FindTypeDef( string fullName );

        /// <summary>A new reference to the metadata import of the module, which the caller releases.</summary>
        IMetadataImport GetMetadataImport();

        IReflectedType GetTypeDef( int token );

        IReflectedField GetFieldDef( int token );

        IReflectedMethod? GetMethodDef( int token );
    }

    public interface IReflectedType
    {
        IReflectedModule DeclaringModule { get; }

        IReflectedType? DeclaringType { get; }

        IReflectedType? BaseType { get; }

        int Token { get; }

        string Name { get; }

        IReflectedMethod? FindMethod( string methodName );

        IReflectedField? FindField( string name );
    }

    public interface IReflectedField
    {
        IReflectedModule DeclaringModule { get; }

        IReflectedType? DeclaringType { get; }

        int Token { get; }
    }

    /// <summary>
    /// A method, with what the aspect weaver and the compiler said of it in their attributes: the source
    /// method of woven code, the aspect methods, the async state machine and its kick-off method.
    /// </summary>
    public interface IReflectedMethod
    {
        IReflectedModule DeclaringModule { get; }

        DkmClrMethodId Id { get; }

        string? Name { get; }

        string? FullName { get; }

        /// <summary>The method that this one intercepts.</summary>
        IReflectedMethod? TargetMethod { get; }

        /// <summary>The method of the source code that this woven method replaces.</summary>
        IReflectedMethod? SourceMethod { get; }

        IReadOnlyList<IReflectedMethod> BindingMethods { get; }

        IReflectedMethod? AsyncMoveNextMethod { get; }

        IReflectedMethod? AsyncKickOffMethod { get; }

        bool IsAsyncMoveNextMethod { get; }

        bool IsAsyncKickOffMethod { get; }

        bool IsAspectMethod { get; }

        bool IsAspectGeneratedCode { get; }

        bool IsCompilerGeneratedCode { get; }

        bool IsSourceMethod { get; }

        bool IsTargetMethod { get; }

        DebuggerStepOverAspectBehavior StepOverAspectBehavior { get; }

        SequencePointSet SequencePoints { get; }
    }

    /// <summary>
    /// How the debugger steps over an aspect method, as the argument of its attribute says.
    /// </summary>
    public enum DebuggerStepOverAspectBehavior
    {
        Default
    }
}
