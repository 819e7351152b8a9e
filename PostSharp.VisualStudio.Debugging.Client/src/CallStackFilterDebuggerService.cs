/*
 * Rewrites the Visual Studio debugger's call stack so that frames of aspect and interception code
 * are collapsed, hidden or renamed. The first frame filtered in a stack context classifies the
 * whole thread stack once and stores the result on that context, keyed by frame base. Every later
 * frame of the same walk only looks up its entry. FilterNextFrame turns each entry into the frames
 * it returns. Any failure, and any state where filtering is off or not ready, passes the input
 * frame through unchanged.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.ErrorHandling;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Debugging.Common;
using PostSharp.VisualStudio.Debugging.Common.Diagnostics;
using PostSharp.VisualStudio.Debugging.Common.DkmWrappers;
using PostSharp.VisualStudio.Debugging.Common.Reflection;

namespace PostSharp.VisualStudio.Debugging.Client;

[SafeAsyncInitializedObject]
internal class CallStackFilterDebuggerService : BaseDebuggerService, IDkmCallStackFilter
{
    /// <summary>
    /// How a frame is rendered: Default leaves it as is, Rename reformats its name, Hide retitles
    /// it as hidden aspect code, and AspectCode and Intercepted also insert a synthetic label frame
    /// before it.
    /// </summary>
    private enum StackFrameTransformation
    {
        Default,
        Hide,
        AspectCode,
        Rename,
        Intercepted,
    }

    /// <summary>
    /// Strips " Line " followed by one of six numbers that differ only in their last digit, 0 to 5.
    /// This runs on every clean name, whether or not call stack filtering is enabled.
    /// </summary>
    private static readonly Regex _defaultRegex = new(" Line 1670756[012345]", RegexOptions.Compiled);
    /// <summary>
    /// Also removes the ConstructorDepth __depth parameter, with or without the namespace, with the
    /// ", " that joins it to another parameter; the parentheses stay.
    /// </summary>
    private static readonly Regex _filterHideRegex = new(@" Line 1670756[012345]|, (PostSharp\.Aspects\.)?ConstructorDepth __depth|(?<=\()(PostSharp\.Aspects\.)?ConstructorDepth __depth(, )?", RegexOptions.Compiled);

    /// <summary>
    /// Returns null for non-CLR frames. Otherwise it cleans the formatted frame text. Callers pass
    /// the FilterCallStack option as filterCallStack and StepOverAspects as hideAspectCode, so the
    /// ConstructorDepth removal only happens when both are on.
    /// </summary>
    private static string? GetFrameCleanName(DkmStackFrame formattedFrame, bool filterCallStack, bool hideAspectCode)
    {
        // We check if it's a CLR frame.
        if (formattedFrame.InstructionAddress is not DkmClrInstructionAddress clrFrame)
        {
            return null;
        }

        // Clean the "#Line" text.
        var frameName = formattedFrame.FrameName;
        if (filterCallStack)
        {
            // Unlike FilterNextFrame, this lookup tolerates a missing module: the name is then
            // left unrenamed and only the regex cleanup applies.
            var reflectionProvider = ReflectionProviderFactory.GetReflectionProvider(DkmClrRuntimeInstanceWrapper.Get(clrFrame.RuntimeInstance));
            var runtimeInstance = DkmClrModuleInstanceWrapper.Get(clrFrame.ModuleInstance);
            var reflectedMethod = reflectionProvider.GetModule(runtimeInstance)?.GetMethodDef(clrFrame.MethodId.Token);
            var sourceMethod = reflectedMethod?.SourceMethod;

            if (sourceMethod != null && sourceMethod.Name != null && reflectedMethod!.Name != null)
            {
                // A plain string replace, so every occurrence of the reflected name in the
                // formatted text is swapped, not only the method name part.
                frameName = frameName.Replace(reflectedMethod.Name, sourceMethod.Name);
            }

            frameName = (hideAspectCode ? _filterHideRegex : _defaultRegex).Replace(frameName, "");
        }
        else
        {
            frameName = _defaultRegex.Replace(frameName, "");
        }

        return frameName;
    }

    /// <summary>
    /// Called once per walked frame; the returned array replaces that frame in the displayed stack.
    /// It may return one frame, or two when a synthetic label is inserted. Null input yields null.
    /// </summary>
    DkmStackWalkFrame[]? IDkmCallStackFilter.FilterNextFrame(DkmStackContext stackContext, DkmStackWalkFrame input)
    {
        if (input == null)
        {
            return null;
        }

        // Before initialization completes, or with extensions disabled, frames are passed through
        // without any reflection lookups.
        if (!this.IsInitialized || this.CachedDebuggerOptions.DebuggerExtensionsDisabled)
        {
            return [input];
        }

        try
        {
            // The trace context set here is cleared in the finally block on every path out of the
            // try.
            DebuggerTrace.SetContext(input.RuntimeInstance, input.Thread, GetType().Name);

            // Frames are not touched until the watcher reports the main module loaded for this
            // process.
            if (!ModuleInstanceLoadWatcher.IsMainModuleLoaded(input.Process))
            {
                DebuggerTrace.Current?.Info("Interop module was not yet loaded, return as-is.");
                return [input];
            }

            // We check if it's a CLR frame.
            if (input.InstructionAddress is not DkmClrInstructionAddress clrFrame)
            {
                DebuggerTrace.Current?.Info("Non-CLR frame, return as-is.");
                return [input];
            }

            var reflectionProvider = ReflectionProviderFactory.GetReflectionProvider(DkmClrRuntimeInstanceWrapper.Get(clrFrame.RuntimeInstance));
            var runtimeInstance = DkmClrModuleInstanceWrapper.Get(clrFrame.ModuleInstance);
            // If the module lookup yields null, the resulting exception is handled by the catch
            // below and the frame is returned unchanged.
            var reflectedMethod = reflectionProvider.GetModule(runtimeInstance)!.GetMethodDef(clrFrame.MethodId.Token);

            DebuggerTrace.Current?.Info($"Filtering frame: {input.FrameBase}:{reflectedMethod}.");

            // The first call in a stack context builds the classification of the entire thread
            // stack; frames without an entry get the shared Default data.
            var frameInfo = StackContextFilterData.GetStackContextData(reflectionProvider, stackContext).GetFrameData(input.FrameBase);

            // With filtering off, frames are never hidden and no synthetic frames are added. A
            // non-Default frame only gets its name cleaned, and GetFrameCleanName then applies
            // only the line-text regex.
            if (!this.CachedDebuggerOptions.FilterCallStack)
            {
                if (frameInfo.Transformation != StackFrameTransformation.Default)
                {
                    var formattedFrame = input.FormatSafe(stackContext.InspectionSession, stackContext.FormatOptions);
                    if (formattedFrame != null)
                    {
                        var newFrameName = GetFrameCleanName(formattedFrame, this.CachedDebuggerOptions.FilterCallStack, this.CachedDebuggerOptions.StepOverAspects);
                        DebuggerTrace.Current?.Info("    Changing frame description to: " + newFrameName + ".");
                        return
                        [
                            DkmStackFrame.Create(input, stackContext.FormatOptions, formattedFrame.CompilerId, newFrameName, formattedFrame.ReturnType, formattedFrame.SourcePosition),
                        ];
                    }
                }
            }
            else
            {
                switch (frameInfo.Transformation)
                {
                    // The synthetic frame has no instruction address, zero size and the same frame
                    // base, and is flagged as non-user code. The real frame follows, retitled,
                    // keeping its address, size, registers and annotations.
                    case StackFrameTransformation.AspectCode:
                        DebuggerTrace.Current?.Info("    Adding fake frame: [Aspect Code].");
                        DebuggerTrace.Current?.Info("    Changing frame description to: [Aspect Code - Hidden].");
                        return
                        [
                            DkmStackWalkFrame.Create(input.Thread, null, input.FrameBase, 0, DkmStackWalkFrameFlags.NonuserCode, "[Aspect Code]", null, null),
                            DkmStackWalkFrame.Create(input.Thread, input.InstructionAddress, input.FrameBase, input.FrameSize, DkmStackWalkFrameFlags.TopOfStack, "[Aspect Code - Hidden]", input.Registers, input.Annotations),
                        ];

                    case StackFrameTransformation.Rename:
                        var formattedFrame = input.FormatSafe(stackContext.InspectionSession, stackContext.FormatOptions);
                        if (formattedFrame != null)
                        {
                            var newFrameName = GetFrameCleanName(formattedFrame, this.CachedDebuggerOptions.FilterCallStack, this.CachedDebuggerOptions.StepOverAspects);
                            DebuggerTrace.Current?.Info("    Changing frame description to: " + newFrameName + ".");
                            return
                            [
                                DkmStackFrame.Create(input, stackContext.FormatOptions, formattedFrame.CompilerId, newFrameName, formattedFrame.ReturnType, formattedFrame.SourcePosition),
                            ];
                        }

                        // If formatting fails, a Rename frame falls through to the pass-through
                        // path below.
                        break;

                    // Later frames of a collapsed run end up here, so only the first frame of a
                    // run shows the "[Aspect Code]" label.
                    case StackFrameTransformation.Hide:
                        DebuggerTrace.Current?.Info("    Changing frame description to: [Aspect Code - Hidden].");
                        return
                        [
                            DkmStackWalkFrame.Create(input.Thread, input.InstructionAddress, input.FrameBase, input.FrameSize, DkmStackWalkFrameFlags.TopOfStack, "[Aspect Code - Hidden]", input.Registers, input.Annotations),
                        ];

                    // Same two-frame shape as AspectCode, but the label carries the cleaned name
                    // of the intercepted frame when it can be formatted, and is just
                    // "[Intercepted]" otherwise.
                    case StackFrameTransformation.Intercepted:
                        var formattedInterceptedFrame = input.FormatSafe(stackContext.InspectionSession, stackContext.FormatOptions);
                        string fakeFrameName;
                        if (formattedInterceptedFrame != null)
                        {
                            var formattedFrameCleanName = GetFrameCleanName(formattedInterceptedFrame, this.CachedDebuggerOptions.FilterCallStack, this.CachedDebuggerOptions.StepOverAspects);
                            fakeFrameName = "[Intercepted] " + formattedFrameCleanName;
                        }
                        else
                        {
                            fakeFrameName = "[Intercepted]";
                        }

                        DebuggerTrace.Current?.Info("    Adding fake frame: " + fakeFrameName + ".");
                        DebuggerTrace.Current?.Info("    Changing frame description to: [Intercepted - Hidden].");
                        return
                        [
                            DkmStackWalkFrame.Create(input.Thread, null, input.FrameBase, 0, DkmStackWalkFrameFlags.NonuserCode, fakeFrameName, null, null),
                            DkmStackWalkFrame.Create(input.Thread, input.InstructionAddress, input.FrameBase, input.FrameSize, DkmStackWalkFrameFlags.TopOfStack, "[Intercepted - Hidden]", input.Registers, input.Annotations),
                        ];
                }

                // Default frames, and Rename frames that could not be formatted, reach this line
                // and are returned unchanged at the end.
                DebuggerTrace.Current?.Info("    No change.");
            }
        }
        catch (Exception exception) when (!ExceptionHandler.IsCancellationException(exception))
        {
            DebuggerTrace.Current?.Error($"    Exception while filtering stack trace: {exception}.");
            ExceptionHandler.OnException(exception);
        }
        finally
        {
            DebuggerTrace.SetContext(null, null);
        }

        return [input];
    }

    /// <summary>
    /// Transformation is a mutable field because the constructor's second pass rewrites entries
    /// after they are stored in the dictionary.
    /// </summary>
    [Freezable]
    private class StackFrameFilterData
    {
        public StackFrameTransformation Transformation;

        public StackFrameFilterData(StackFrameTransformation transformation)
        {
            this.Transformation = transformation;
        }
    }

    /// <summary>
    /// Attached to a DkmStackContext as a data item, so its lifetime follows that stack walk.
    /// </summary>
    [Immutable]
    private class StackContextFilterData : DkmDataItem
    {
        /// <summary>
        /// Keyed by frame base. When two walked frames share a base, the entry written last by the
        /// constructor, the one with the lower index, is kept.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableDictionary<ulong, StackFrameFilterData> _frameData = new();

        private static readonly StackFrameFilterData _defaultFrameData;

        static StackContextFilterData()
        {
            // One frozen instance is shared by every frame that has no entry, so it must never be
            // written. The second pass only writes Hide or AspectCode entries, and this one is
            // always Default.
            _defaultFrameData = new StackFrameFilterData(StackFrameTransformation.Default);
            // [Freezable] introduces IFreezable when the aspect weaver runs.
            (_defaultFrameData as IFreezable)?.Freeze();
        }

        /// <summary>
        /// The first pass walks from the last index down to index 0, classifying each frame. A
        /// second pass over the frames starting at index 0 runs only when frame 0 ended up Hide,
        /// AspectCode or Intercepted.
        /// </summary>
        public StackContextFilterData(IReflectionProvider reflectionProvider, DkmStackContext context)
        {
            // int.MaxValue asks for the whole stack, so every frame of this context can be
            // classified up front.
            var frames = context.Thread.GetCallStack(int.MaxValue);
            var fixTopFrames = false;
            // Set by the kick-off method of an intercepted async method; every following frame is
            // hidden until a MoveNext frame clears it.
            var insideInterceptedAsyncMethod = false;
            var previousTransformation = StackFrameTransformation.Default;

            for (var i = frames.Length - 1; i >= 0; i--)
            {
                var frame = frames[i];
                var transformation = StackFrameTransformation.Default;

                if (frame.InstructionAddress is DkmClrInstructionAddress clrFrame)
                {
                    var moduleInstance = DkmClrModuleInstanceWrapper.Get(clrFrame.ModuleInstance);
                    var methodData = reflectionProvider.GetModule(moduleInstance)?.GetMethodDef(clrFrame.MethodId.Token);

                    if (methodData == null)
                    {
                        // Skipping leaves the frame without an entry, so it resolves to Default,
                        // and it also skips the index-0 check below.
                        continue;
                    }

                    if (methodData.IsAsyncKickOffMethod && methodData.TargetMethod != null)
                    {
                        insideInterceptedAsyncMethod = true;
                    }

                    // Example: index 5 is an intercepted kick-off method, and indices 4 and 3 are
                    // plain frames, so all three become Hide. At index 2 a MoveNext clears the
                    // flag and is classified through its kick-off method, giving Intercepted.
                    if (insideInterceptedAsyncMethod && !methodData.IsAsyncMoveNextMethod)
                    {
                        transformation = StackFrameTransformation.Hide;
                    }
                    else
                    {
                        if (methodData.IsAsyncMoveNextMethod)
                        {
                            insideInterceptedAsyncMethod = false;
                            // The state machine frame is classified as the method that started it,
                            // so it takes that method's Intercepted, Rename or AspectCode status.
                            transformation = GetFrameTransformation(methodData.AsyncKickOffMethod);
                        }
                        else
                        {
                            transformation = GetFrameTransformation(methodData);
                        }

                        // Consecutive aspect frames are collapsed into the first one.
                        if (transformation == StackFrameTransformation.AspectCode
                            && (previousTransformation == StackFrameTransformation.AspectCode || previousTransformation == StackFrameTransformation.Hide))
                        {
                            transformation = StackFrameTransformation.Hide;
                        }

                        // Only updated here, so frames hidden inside an intercepted async method
                        // and non-CLR frames do not affect collapsing. Example: AspectCode,
                        // AspectCode, Rename becomes AspectCode, Hide, Rename.
                        previousTransformation = transformation;
                    }
                }

                // The old entry is removed instead of adding over an existing key, so the later
                // frame's classification replaces it.
                if (this._frameData.ContainsKey(frame.FrameBase))
                {
                    this._frameData.Remove(frame.FrameBase);
                }

                this._frameData.Add(frame.FrameBase, new StackFrameFilterData(transformation));

                // Rename and Default at index 0 need no adjustment; any frame that hides or labels
                // itself does.
                if (i == 0 && transformation != StackFrameTransformation.Default && transformation != StackFrameTransformation.Rename)
                {
                    fixTopFrames = true;
                }
            }

            // Reclassifies the run of hidden frames that starts at index 0. The first
            // aspect-generated frame becomes AspectCode and the following generated frames become
            // Hide. Aspect methods that are not generated become Rename. Example: first-pass Hide,
            // Hide, AspectCode with indices 0 and 1 generated gives AspectCode, Hide, and then
            // index 2 is reprocessed and ends the pass.
            if (fixTopFrames)
            {
                var insideAspectCode = false;

                foreach (var frame in frames)
                {
                    if (frame.InstructionAddress is DkmClrInstructionAddress clrFrame)
                    {
                        // A frame whose method was not found in the first pass has no entry: it gets
                        // the shared Default data, which ends the pass.
                        var frameData = this.GetFrameData(frame.FrameBase);
                        // Captured before any rewrite, so the loop-ending test below uses the
                        // first-pass value.
                        var transformation = frameData.Transformation;

                        if (transformation == StackFrameTransformation.Hide || transformation == StackFrameTransformation.AspectCode)
                        {
                            var moduleInstance = DkmClrModuleInstanceWrapper.Get(clrFrame.ModuleInstance);
                            var methodData = reflectionProvider.GetModule(moduleInstance)?.GetMethodDef(clrFrame.MethodId.Token);

                            if (methodData == null)
                            {
                                continue;
                            }

                            if (methodData.IsAspectGeneratedCode)
                            {
                                if (!insideAspectCode)
                                {
                                    insideAspectCode = true;
                                    // The stored entry is mutated in place; later GetFrameData
                                    // calls see the new value.
                                    frameData.Transformation = StackFrameTransformation.AspectCode;
                                }
                                else
                                {
                                    frameData.Transformation = StackFrameTransformation.Hide;
                                }
                            }
                            else
                            {
                                insideAspectCode = false;

                                if (methodData.IsAspectMethod)
                                {
                                    frameData.Transformation = StackFrameTransformation.Rename;
                                }
                            }
                        }

                        // The pass stops at the first CLR frame that the first pass did not hide;
                        // non-CLR frames are skipped without stopping it.
                        if (transformation != StackFrameTransformation.Hide)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the classification only when the context has none yet, then stores it on the
        /// context so later frames of the same walk reuse it.
        /// </summary>
        public static StackContextFilterData GetStackContextData(IReflectionProvider reflectionProvider, DkmStackContext context)
        {
            if (context.GetDataItem<StackContextFilterData>() is not { } contextData)
            {
                contextData = new StackContextFilterData(reflectionProvider, context);
                context.SetDataItem<StackContextFilterData>(DkmDataCreationDisposition.CreateAlways, contextData);
            }

            return contextData;
        }

        /// <summary>
        /// Unknown frame bases return the shared frozen Default instance rather than a new entry.
        /// </summary>
        public StackFrameFilterData GetFrameData(ulong frameBase)
        {
            return this._frameData.TryGetValue(frameBase, out StackFrameFilterData? frameData)
                ? frameData
                : _defaultFrameData;
        }

        /// <summary>
        /// Checks run in priority order. A method with both a target and a source method is
        /// Intercepted, and aspect code is only reported when neither is set.
        /// </summary>
        private static StackFrameTransformation GetFrameTransformation(IReflectedMethod methodData)
        {
            if (methodData.TargetMethod != null)
            {
                return StackFrameTransformation.Intercepted;
            }

            if (methodData.SourceMethod != null)
            {
                return StackFrameTransformation.Rename;
            }

            if (methodData.IsAspectGeneratedCode || methodData.IsAspectMethod)
            {
                return StackFrameTransformation.AspectCode;
            }

            return StackFrameTransformation.Default;
        }
    }
}
