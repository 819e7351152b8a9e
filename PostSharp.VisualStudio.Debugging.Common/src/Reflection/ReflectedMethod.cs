/*
 * Describes one method of a debugged module for the debugger extension, built from its metadata
 * token. The constructor requires a Dkm component context, then reads the name, full name, marker
 * attributes and async links from metadata in one pass. Related methods are kept as tokens wrapped
 * in LazySlim values, which turn them into methods through DeclaringModule.GetMethodDef when the
 * matching property is read. Async methods are linked both ways: a kick-off method finds its
 * MoveNext through AsyncStateMachineAttribute, and a MoveNext finds its kick-off method by parsing
 * the state machine's name. Sequence points come from a request sent to the Monitor component.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Debugging.Common.DkmWrappers;
using PostSharp.VisualStudio.Debugging.Common.Messaging;
using PostSharp.VisualStudio.Debugging.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection;

internal class ReflectedMethod : IReflectedMethod
{
    private string _name;
    private string _fullName;
    /// <summary>
    /// Each LazySlim starts with an empty value from the constructor. It is replaced by a token
    /// plus resolver only when the matching attribute or async link is found, so a method without
    /// them reports null or an empty list.
    /// </summary>
    private LazySlim<ReflectedMethod, int?, IReflectedMethod> _targetMethod;
    private LazySlim<ReflectedMethod, int?, IReflectedMethod> _sourceMethod;
    private LazySlim<ReflectedMethod, int[], IReadOnlyList<IReflectedMethod>> _bindingMethods;
    private LazySlim<ReflectedMethod, int?, IReflectedMethod> _asyncMoveNextMethod;
    private LazySlim<ReflectedMethod, int?, IReflectedMethod> _asyncKickOffMethod;
    private LazySlim<ReflectedMethod, SequencePointSet> _sequencePoints;

    /// <summary>
    /// These are set from the method's own attributes. The public properties also take them from
    /// the kick-off method when this is an async MoveNext.
    /// </summary>
    private bool _isAspectMethod;
    private bool _isAspectGeneratedCode;
    private readonly int _token;

    public IReflectedModule DeclaringModule { get; }
    public DkmClrMethodId Id => new(_token, 0);
    public string Name => _name;
    public string FullName => _fullName;

    public IReflectedMethod TargetMethod => _targetMethod.GetValue(this);
    public IReflectedMethod SourceMethod => _sourceMethod.GetValue(this);
    public IReadOnlyList<IReflectedMethod> BindingMethods => _bindingMethods.GetValue(this);
    public IReflectedMethod AsyncMoveNextMethod => _asyncMoveNextMethod.GetValue(this);
    public IReflectedMethod AsyncKickOffMethod => _asyncKickOffMethod.GetValue(this);

    /// <summary>
    /// The async flags cross over: a MoveNext has a kick-off link and a kick-off method has a
    /// MoveNext link, so each flag tests the opposite property.
    /// </summary>
    public bool IsAsyncMoveNextMethod => AsyncKickOffMethod != null;
    public bool IsAsyncKickOffMethod => AsyncMoveNextMethod != null;
    /// <summary>
    /// An async MoveNext counts as aspect code when its kick-off method carries the marker, even
    /// without its own.
    /// </summary>
    public bool IsAspectMethod => _isAspectMethod || (IsAsyncMoveNextMethod && AsyncKickOffMethod.IsAspectMethod);
    public bool IsAspectGeneratedCode => _isAspectGeneratedCode || (IsAsyncMoveNextMethod && AsyncKickOffMethod.IsAspectGeneratedCode);
    public bool IsCompilerGeneratedCode { get; private set; }
    /// <summary>
    /// Source and target also cross over: a method with a resolved TargetMethod is a source method,
    /// and one with a SourceMethod is a target method.
    /// </summary>
    public bool IsSourceMethod => TargetMethod != null;
    public bool IsTargetMethod => SourceMethod != null;
    public DebuggerStepOverAspectBehavior StepOverAspectBehavior { get; private set; }

    public SequencePointSet SequencePoints => _sequencePoints.GetValue(this);

    public ReflectedMethod(IReflectedModule declaringModule, int token)
    {
        DeclaringModule = declaringModule;
        _token = token;

        // Defaults are set before loading because the Load methods assign these fields only when
        // an attribute or link is found. Fields that are not assigned keep null or an empty list.
        _sourceMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>(null);
        _targetMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>(null);
        _bindingMethods = new LazySlim<ReflectedMethod, int[], IReadOnlyList<IReflectedMethod>>(Array.Empty<IReflectedMethod>());
        _asyncMoveNextMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>((IReflectedMethod)null);
        _asyncKickOffMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>((IReflectedMethod)null);

        // Both component branches run the same shared loader. Any other context throws, so
        // construction must happen on an instrumented Dkm thread.
        switch (DkmComponentAnalyzer.GetComponentType(declaringModule.RuntimeInstance))
        {
            case DkmComponentType.Ide:
                LoadMethodDataIde(DeclaringModule, Id);
                break;

            case DkmComponentType.Monitor:
                LoadMethodDataMonitor(DeclaringModule, Id);
                break;

            default:
                throw new InvalidOperationException("Cannot create ReflectedMethod outside of Dkm component (instrument thread first?).");
        }

        // Sequence points are requested through LoadSequencePoints when SequencePoints is read,
        // not during construction.
        _sequencePoints = new LazySlim<ReflectedMethod, SequencePointSet>(m => m.LoadSequencePoints());
    }

    private void LoadMethodDataIde(IReflectedModule reflectedModule, DkmClrMethodId method)
    {
        LoadMethodDataShared(reflectedModule, method);
    }

    private void LoadMethodDataMonitor(IReflectedModule reflectedModule, DkmClrMethodId method)
    {
        LoadMethodDataShared(reflectedModule, method);
    }

    private void LoadMethodDataShared(IReflectedModule reflectedModule, DkmClrMethodId method)
    {
        // An instruction address at offset 0 of this method is built to reach the CLR module
        // instance and its metadata importer.
        var address = DkmClrInstructionAddress.Create(
            ((DkmClrRuntimeInstanceWrapper)reflectedModule.RuntimeInstance).DkmClrRuntimeInstance,
            ((DkmClrModuleInstanceWrapper)reflectedModule.RuntimeModuleInstance).DkmModuleInstance,
            method,
            0,
            0,
            null);
        var methodToken = method.Token;

        IMetadataImport metadataImport = null;
        try
        {
            // Can throw COMException 0x80070008 or 0x8013110D, or BadImageFormatException
            metadataImport = (IMetadataImport)address.ModuleInstance.GetMetaDataImport();
            // The name must be loaded before LoadMoveNextMethod, which compares it with
            // "MoveNext".
            MetadataImportHelpers.GetMethodName(metadataImport, address.MethodId.Token, out _name);
            MetadataImportHelpers.GetMethodFullName(metadataImport, address.MethodId.Token, out _fullName);

            // Each loader sets only its own fields. A throw partway through leaves the later
            // fields at their defaults.
            LoadCompilerGeneratedAttribute(methodToken, metadataImport);
            LoadAspectGeneratedCodeAttribute(methodToken, metadataImport);
            LoadAspectMethodAttribute(methodToken, metadataImport);
            LoadTargetMethodAttribute(methodToken, metadataImport);
            LoadSourceMethodAttribute(methodToken, metadataImport);
            LoadBindingMethodAttributes(methodToken, metadataImport);

            LoadKickOffMethod(methodToken, metadataImport);
            LoadMoveNextMethod(methodToken, metadataImport);
        }
        catch (COMException ex)
        {
            // These two HRESULTs are tolerated, and construction completes with whatever was
            // already loaded. Any other COM error propagates.
            var hr = unchecked((uint)ex.HResult);
            if (hr == 0x80070008 ||
                hr == 0x8013110D)
            {
                // Clearing the reference makes the finally block skip the release.
                metadataImport = null;
            }
            else
            {
                throw;
            }
        }
        catch (BadImageFormatException)
        {
            // MAUI Essentials can cause this exception on IL decoding when synthetized methods are present in the IL.
            // Only metadata can be safely read.
            metadataImport = null;
        }
        catch (Exception ex) when (!address.ModuleInstance.IsUnloaded) // Throwing while being unloaded is OK
        {
            // Collect more information about the crash
            ex.Data["ModuleClrFlags"] = address.ModuleInstance.ClrFlags.ToString();
            // Module flags, memory layout and runtime type are stored as strings so they travel
            // with the rethrown exception. A module already unloaded fails the filter, so its
            // exception propagates without this data.
            ex.Data["ModuleFlags"] = address.ModuleInstance.Flags.ToString();
            ex.Data["ModuleMemoryLayout"] = address.ModuleInstance.MemoryLayout.ToString();
            ex.Data["ModuleIsPostSharpDll"] = address.ModuleInstance.IsPostSharpDll();
            ex.Data["RuntimeInstanceType"] = address.RuntimeInstance.GetType().FullName;
            throw;
        }
        finally
        {
            // Releases the importer's COM wrapper on every path that still holds a reference.
            if (metadataImport != null && Marshal.IsComObject(metadataImport))
            {
                Marshal.ReleaseComObject(metadataImport);
            }
        }
    }

    /// <summary>
    /// Marks the method as compiler generated when the attribute sits on the method itself or on
    /// its declaring type.
    /// </summary>
    private void LoadCompilerGeneratedAttribute(int methodToken, IMetadataImport metadataImport)
    {
        if (MetadataImportHelpers.IsAttributeDefined(metadataImport, methodToken, "System.Runtime.CompilerServices.CompilerGeneratedAttribute"))
        {
            IsCompilerGeneratedCode = true;
            return;
        }
        if (MetadataImportHelpers.GetMemberParentTypeToken(metadataImport, methodToken, out int memberParentTypeToken))
        {
            if (MetadataImportHelpers.IsAttributeDefined(metadataImport, memberParentTypeToken, "System.Runtime.CompilerServices.CompilerGeneratedAttribute"))
            {
                IsCompilerGeneratedCode = true;
            }
        }
    }

    /// <summary>
    /// Same two-level check as for compiler-generated code, using the aspect-generated marker on
    /// the method or its declaring type.
    /// </summary>
    private void LoadAspectGeneratedCodeAttribute(int methodToken, IMetadataImport metadataImport)
    {
        if (MetadataImportHelpers.IsAttributeDefined(metadataImport, methodToken, "PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute"))
        {
            _isAspectGeneratedCode = true;
            return;
        }
        if (MetadataImportHelpers.GetMemberParentTypeToken(metadataImport, methodToken, out int memberParentTypeToken))
        {
            if (MetadataImportHelpers.IsAttributeDefined(metadataImport, memberParentTypeToken, "PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute"))
            {
                _isAspectGeneratedCode = true;
            }
        }
    }

    /// <summary>
    /// The attribute's integer argument is cast to DebuggerStepOverAspectBehavior, and finding the
    /// attribute also marks the method as an aspect method.
    /// </summary>
    private void LoadAspectMethodAttribute(int methodToken, IMetadataImport metadataImport)
    {
        if (MetadataImportHelpers.GetAttributeArgumentInt(metadataImport, methodToken, "PostSharp.Aspects.Internals.DebuggerAspectMethodAttribute", out int behavior))
        {
            _isAspectMethod = true;
            StepOverAspectBehavior = (DebuggerStepOverAspectBehavior)behavior;
        }
    }

    /// <summary>
    /// The integer argument is taken as a method token in the same module and resolved through
    /// GetMethodDef when TargetMethod is read.
    /// </summary>
    private void LoadTargetMethodAttribute(int methodToken, IMetadataImport metadataImport)
    {
        if (MetadataImportHelpers.GetAttributeArgumentInt(metadataImport, methodToken, "PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute", out int sourceToken))
        {
            _targetMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>(sourceToken, (m, i) =>
            {
                if (!i.HasValue)
                {
                    return null;
                }
                return m.DeclaringModule.GetMethodDef(i.Value);
            });
        }
    }

    /// <summary>
    /// Same as the target case, but the argument becomes the token behind SourceMethod.
    /// </summary>
    private void LoadSourceMethodAttribute(int methodToken, IMetadataImport metadataImport)
    {
        if (MetadataImportHelpers.GetAttributeArgumentInt(metadataImport, methodToken, "PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute", out int targetToken))
        {
            _sourceMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>(targetToken, (m, i) =>
            {
                if (!i.HasValue)
                {
                    return null;
                }
                return m.DeclaringModule.GetMethodDef(i.Value);
            });
        }
    }

    /// <summary>
    /// Each token from DebuggerBindingMethodAttribute is resolved through GetMethodDef, and the
    /// list keeps the order of the tokens.
    /// </summary>
    private void LoadBindingMethodAttributes(int methodToken, IMetadataImport metadataImport)
    {
        if (MetadataImportHelpers.GetMultipleAttributeArgumentInt(metadataImport, methodToken, "PostSharp.Aspects.Internals.DebuggerBindingMethodAttribute", out int[] bindingTokens))
        {
            _bindingMethods = new LazySlim<ReflectedMethod, int[], IReadOnlyList<IReflectedMethod>>(bindingTokens, (m, i) =>
            {
                if (i == null)
                {
                    return null;
                }
                return i.Select(x => m.DeclaringModule.GetMethodDef(x)).ToArray();
            });
        }
    }

    /// <summary>
    /// The attribute argument names the state machine, e.g. "Ns.C+&lt;RunAsync&gt;d__3". Its last
    /// segment "&lt;RunAsync&gt;d__3" is looked up as a nested type of the method's declaring type,
    /// and that type's MoveNext methods are listed. GetMethodTokensByName never fails, so the
    /// length test decides whether a link is made.
    /// </summary>
    private void LoadKickOffMethod(int methodToken, IMetadataImport metadataImport)
    {
        // Async kick-off method has attribute System.Runtime.CompilerServices.AsyncStateMachineAttribute
        if (MetadataImportHelpers.GetAttributeArgumentString(metadataImport, methodToken, "System.Runtime.CompilerServices.AsyncStateMachineAttribute", out var stateMachineTypeFullName) &&
            MetadataImportHelpers.GetMemberParentTypeToken(metadataImport, methodToken, out var parentTypeToken) &&
            // It is contained in the nested class, which is located in the parent type
            MetadataImportHelpers.GetNestedTypeTokenByName(metadataImport, parentTypeToken, MetadataImportHelpers.GetTypeNameFromTypeFullName(stateMachineTypeFullName), out var stateMachineTypeToken) &&
            // It has only one method with name MoveNext
            MetadataImportHelpers.GetMethodTokensByName(metadataImport, stateMachineTypeToken, "MoveNext", out var methodTokens) &&
            methodTokens.Length > 0)
        {
            // Only the first MoveNext is used.
            _asyncMoveNextMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>(methodTokens[0], (m, i) =>
            {
                if (!i.HasValue)
                {
                    return null;
                }
                return m.DeclaringModule.GetMethodDef(i.Value);
            });
        }
    }

    private void LoadMoveNextMethod(int methodToken, IMetadataImport metadataImport)
    {

        // Zero stands for "not found"; SearchMethods captures this local and sets it.
        int kickOffMethodToken = default;

        // Async MoveNext method is named MoveNext and is declared in the state machine type
        if (_name == "MoveNext" && MetadataImportHelpers.GetMemberParentTypeToken(metadataImport, methodToken, out int parentTypeToken) &&
            MetadataImportHelpers.GetTypeFullName(metadataImport, parentTypeToken, out var stateMachineTypeFullName))
        {
            // For "Ns.C+<RunAsync>d__3", the last '<' and '>' enclose "RunAsync", taken as the
            // kick-off method's name. A type name without such brackets is not linked.
            var startIndex = stateMachineTypeFullName.LastIndexOf('<');
            var endIndex = stateMachineTypeFullName.LastIndexOf('>');
            if (startIndex >= 0 && endIndex > startIndex)
            {
                // Get async kick-off method name from async state machine name
                var kickOffMethodName = stateMachineTypeFullName.Substring(startIndex + 1, endIndex - startIndex - 1);

                // Async method has attribute System.Runtime.CompilerServices.AsyncStateMachineAttribute
                if (MetadataImportHelpers.GetNestedMemberParentTypeToken(metadataImport, parentTypeToken, out int genericTypeToken) &&
                    MetadataImportHelpers.GetMethodTokensByName(metadataImport, genericTypeToken, kickOffMethodName, out var methodTokens) &&
                    // Original methods are renamed with the 'z__OriginalMethod' suffix
                    MetadataImportHelpers.GetMethodTokensByName(metadataImport, genericTypeToken, $"<{kickOffMethodName}>z__OriginalMethod", out var originalMethodTokens))
                {
                    // Candidates are the methods named RunAsync in the enclosing type, then those
                    // named <RunAsync>z__OriginalMethod. A candidate matches only when its
                    // AsyncStateMachineAttribute string equals this state machine's full name from
                    // GetTypeFullName, so overloads sharing the name are told apart.
                    if (!SearchMethods(methodTokens))
                    {
                        SearchMethods(originalMethodTokens);
                    }
                }
            }
        }

        // Only a found token replaces the null default set in the constructor.
        if (kickOffMethodToken != default)
        {
            _asyncKickOffMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>(kickOffMethodToken, (m, i) =>
            {
                if (!i.HasValue)
                {
                    return null;
                }
                return m.DeclaringModule.GetMethodDef(i.Value);
            });
        }

        // Stops at the first match and stores it in the captured kickOffMethodToken.
        bool SearchMethods(int[] methodTokens)
        {
            foreach (var methodToken in methodTokens)
            {
                if (MetadataImportHelpers.GetAttributeArgumentString(metadataImport, methodToken, "System.Runtime.CompilerServices.AsyncStateMachineAttribute", out var currentStateMachineTypeFullName) &&
                    stateMachineTypeFullName == currentStateMachineTypeFullName)
                {
                    kickOffMethodToken = methodToken;
                    return true;
                }
            }
            return false;
        }
    }

    private SequencePointSet LoadSequencePoints()
    {
        // The method is identified to the Monitor by runtime instance id, app domain id (-1 when
        // there is none), module MVID, base address and method token.
        var address = ((DkmClrModuleInstanceWrapper)DeclaringModule.RuntimeModuleInstance).DkmModuleInstance;

        // Make immediate request to the Monitor
        var request = new GetMethodSequencePointsRequest(
            address.RuntimeInstance.Id.InstanceId,
            address.AppDomain?.Id ?? -1,
            address.Mvid,
            address.BaseAddress,
            Id.Token);

        // ProcessId must be passed, otherwise it is null (not documented, but wrong method usage leads to RPC_E_NODISPATCH)
        var response = CustomMessageHelper
            .CreateSerializedMessage(address.Process.Connection, address.Process, DebuggerExtensionIds.SourceId, 10, request)
            .SendHigher()
            .DeserializeParameter<GetMethodSequencePointsResponse>();

        // A response without sequence points yields an empty set rather than null.
        return response.SequencePoints == null ? new SequencePointSet() : new SequencePointSet(response.SequencePoints);
    }

    public override string ToString()
    {
        // The token is printed in lowercase hex, so 0x06000012 shows as Token=6000012.
        return $"[Name=\"{FullName}\"; Module=\"{DeclaringModule.Name}\"; Token={_token:x}]";
    }
}
