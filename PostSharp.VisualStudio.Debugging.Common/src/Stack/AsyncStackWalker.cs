/*
 * Walks a chain of async state machines outward, one link per call, from a given state machine to
 * the one awaiting its task. MoveToAwaitingStateMachine reads the current state machine's builder
 * to reach its task. It then reads the task's continuation, which is a delegate, a list of
 * delegates, or, when absent, the parent task's continuation. It unwraps the delegate's target to
 * reach the awaiting state machine. Core library types are looked up once in the constructor and
 * compared by type definition to recognise each object's shape. Callers call
 * MoveToAwaitingStateMachine repeatedly while it returns true, reading CurrentStateMachine after
 * each successful step.
 */
using PostSharp.VisualStudio.Debugging.Common.CorDebug;
using PostSharp.VisualStudio.Debugging.Common.Reflection;
using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Debugging.Common.Stack;

internal class AsyncStackWalker
{
    /// <summary>
    /// Type definitions from the core module used to recognise builders, continuations and delegate
    /// targets by identity; each is null when the core module can't be obtained or the lookup
    /// yields nothing.
    /// </summary>
    private readonly IReflectedType? _asyncTaskMethodBuilderType;
    private readonly IReflectedType? _asyncTaskMethodBuilderGenericType;
    private readonly IReflectedType? _actionType;
    private readonly IReflectedType? _genericListType;
    private readonly IReflectedType? _stateMachineBoxType;
    private readonly IReflectedType? _debugFinalizableStateMachineBoxType;
    private readonly IReflectedType? _continuationWrapperType;
    private readonly IReflectedType? _moveNextRunnerType;
    /// <summary>
    /// Addresses of every state machine reached so far, including the initial one, so that a chain
    /// looping back on itself ends instead of repeating.
    /// </summary>
    private readonly HashSet<long> _visitedStateMachines;

    /// <summary>
    /// The state machine at the current position of the walk. It becomes null when no awaiting
    /// state machine is found or a repeat is detected, but keeps its value when no task can be read
    /// from its builder.
    /// </summary>
    public CorDebugObjectValue? CurrentStateMachine { get; private set; }

    public AsyncStackWalker(CorDebugObjectValue initialStateMachine)
    {
        var reflectionProvider = initialStateMachine.Context.ReflectionProvider;
        this.CurrentStateMachine = initialStateMachine;
        this._visitedStateMachines = new HashSet<long> { initialStateMachine.Address };

        var coreModule = reflectionProvider.GetCoreModule();
        this._actionType = coreModule?.FindTypeDef("System.Action");
        this._genericListType = coreModule?.FindTypeDef("System.Collections.Generic.List`1");

        this._asyncTaskMethodBuilderType = coreModule?.FindTypeDef("System.Runtime.CompilerServices.AsyncTaskMethodBuilder");
        this._asyncTaskMethodBuilderGenericType = coreModule?.FindTypeDef("System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1");

        this._stateMachineBoxType = coreModule?.FindTypeDef("System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1+AsyncStateMachineBox`1");
        this._debugFinalizableStateMachineBoxType = coreModule?.FindTypeDef("System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder`1+DebugFinalizableAsyncStateMachineBox`1");
        this._continuationWrapperType = coreModule?.FindTypeDef("System.Runtime.CompilerServices.AsyncMethodBuilderCore+ContinuationWrapper");
        this._moveNextRunnerType = coreModule?.FindTypeDef("System.Runtime.CompilerServices.AsyncMethodBuilderCore+MoveNextRunner");
    }

    /// <summary>
    /// Advances one link and returns true only when a state machine not seen before was found and
    /// stored in CurrentStateMachine.
    /// </summary>
    public bool MoveToAwaitingStateMachine()
    {
        if (!this.CurrentStateMachine.HasValue)
        {
            return false;
        }

        var taskObject = this.GetTaskFromStateMachine(this.CurrentStateMachine.Value);
        if (!taskObject.HasValue)
        {
            return false;
        }

        var awaitingStateMachine = this.TryGetAwaitingStateMachineFromTask(taskObject.Value);
        // HashSet.Add returns false for an address already seen. For example, with A awaiting B
        // and B awaiting A, the second step finds A again, so the walk is ended and the current
        // state machine cleared.
        if (awaitingStateMachine != null && !this._visitedStateMachines.Add(awaitingStateMachine.Value.Address))
        {
            this.CurrentStateMachine = null;
            return false;
        }

        this.CurrentStateMachine = awaitingStateMachine;
        return this.CurrentStateMachine != null;
    }

    /// <summary>
    /// Reads the generated "&lt;&gt;t__builder" field and narrows it to the object expected to hold
    /// "m_task", then follows that field as a reference; any missing field, null reference or
    /// failed dereference gives null.
    /// </summary>
    private CorDebugObjectValue? GetTaskFromStateMachine(CorDebugObjectValue stateMachine)
    {
        var builderValue = stateMachine.GetFieldValue("<>t__builder")?.AsObject();
        if (builderValue == null)
        {
            return null;
        }

        // A generic task builder is used as is; other builders may wrap an inner builder that
        // holds the task.
        if (builderValue.Value.GetTypeDef() != this._asyncTaskMethodBuilderGenericType)
        {
            var hasInnerBuilder = true;

            // For builders that aren't the non-generic task builder, "_methodBuilder" is tried
            // first, then "_builder"; if neither exists, no inner "m_builder" is looked for and
            // "m_task" is read from the outer builder.
            if (builderValue.Value.GetTypeDef() != this._asyncTaskMethodBuilderType)
            {
                var methodBuilder = builderValue.Value.GetFieldValue("_methodBuilder")?.AsObject();
                if (methodBuilder != null)
                {
                    builderValue = methodBuilder;
                }
                else
                {
                    var builder = builderValue.Value.GetFieldValue("_builder")?.AsObject();
                    if (builder == null)
                    {
                        hasInnerBuilder = false;
                    }
                    else
                    {
                        builderValue = builder;
                    }
                }
            }

            // When the chosen builder has an "m_builder" field, that inner object is the one
            // searched for "m_task"; otherwise the current object is kept.
            if (hasInnerBuilder)
            {
                var builderField = builderValue.Value.GetFieldValue("m_builder")?.AsObject();
                if (builderField != null)
                {
                    builderValue = builderField;
                }
            }
        }

        var taskValueField = builderValue.Value.GetFieldValue("m_task");
        if (taskValueField == null)
        {
            return null;
        }

        var taskRef = taskValueField.Value.AsReference();
        if (taskRef == null)
        {
            return null;
        }

        var taskValue = taskRef.Value.Dereference();
        if (taskValue == null)
        {
            return null;
        }

        return taskValue.Value.AsObject();
    }

    /// <summary>
    /// Finds the state machine waiting on a task through its continuation object. Only Action
    /// delegates and lists of them are recognised; any other continuation type gives null.
    /// </summary>
    private CorDebugObjectValue? TryGetAwaitingStateMachineFromTask(CorDebugObjectValue taskObject)
    {
        var continuationObject = taskObject.GetFieldValue("m_continuationObject")
            ?.AsReference()?.Dereference()?.AsObject();

        if (continuationObject == null)
        {
            // With no continuation on this task, the search climbs to the parent task and repeats
            // there.
            var m_parent = taskObject.GetFieldValue("m_parent")?.AsReference()?.Dereference()?.AsObject();
            if (m_parent != null)
            {
                return this.TryGetAwaitingStateMachineFromTask(m_parent.Value);
            }

            return null;
        }

        if (continuationObject.Value.GetTypeDef() == this._actionType)
        {
            return this.TryGetStateMachineFromDelegate(continuationObject.Value);
        }
        else if (continuationObject.Value.GetTypeDef() == this._genericListType)
        {
            // For a list of continuations the backing "_items" array is scanned. Null slots and
            // non-Action entries are skipped, and the first delegate that leads to a state machine
            // is returned.
            var items = continuationObject.Value.GetFieldValue("_items")?.AsReference()?.Dereference()?.AsArray();
            if (items == null)
            {
                return null;
            }

            for (var i = 0; i < items.Value.Count; i++)
            {
                var item = items.Value[i]?.AsReference()?.Dereference()?.AsObject();
                if (item != null && item.Value.GetTypeDef() == this._actionType)
                {
                    var itemResult = this.TryGetStateMachineFromDelegate(item.Value);
                    if (itemResult != null)
                    {
                        return itemResult;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the delegate's "_target", unboxing it when it is boxed, and matches the target's type
    /// to find where the state machine is stored.
    /// </summary>
    private CorDebugObjectValue? TryGetStateMachineFromDelegate(CorDebugObjectValue delegateObject)
    {
        var delegateTarget = delegateObject.GetFieldValue("_target")?.AsReference()?.Dereference();
        var unboxedDelegateTarget = delegateTarget?.AsBox();
        var obj = unboxedDelegateTarget != null ? unboxedDelegateTarget.Value.GetObject() : delegateTarget?.AsObject();
        if (obj != null)
        {
            var typeDef = obj.Value.GetTypeDef();

            // "StateMachine" is first followed as a reference; if that yields nothing it is read
            // directly as an object value.
            if (typeDef == this._stateMachineBoxType)
            {
                // AsyncStateMachineBox<TStateMachine>
                return obj.Value.GetFieldValue("StateMachine")?.AsReference()?.Dereference()?.AsObject()
                    ?? obj.Value.GetFieldValue("StateMachine")?.AsObject();
            }
            else if (typeDef == this._debugFinalizableStateMachineBoxType)
            {
                // DebugFinalizableAsyncStateMachineBox<TStateMachine>
                return obj.Value.GetFieldValue("StateMachine")?.AsReference()?.Dereference()?.AsObject()
                    ?? obj.Value.GetFieldValue("StateMachine")?.AsObject();
            }
            else if (typeDef == this._moveNextRunnerType)
            {
                var stateMachineRef = obj.Value.GetFieldValue("m_stateMachine")?.AsReference();
                if (stateMachineRef == null)
                {
                    return null;
                }

                var stateMachine = stateMachineRef.Value.Dereference();
                if (stateMachine == null)
                {
                    return null;
                }

                return stateMachine.Value.AsObject();
            }
            else if (typeDef == this._continuationWrapperType)
            {
                // The wrapper's inner delegate is read from "m_continuation" or, failing that,
                // "_continuation", and unwrapped recursively in the same way.
                var innerContinuation = obj.Value.GetFieldValue("m_continuation")?.AsReference()?.Dereference()?.AsObject()
                    ?? obj.Value.GetFieldValue("_continuation")?.AsReference()?.Dereference()?.AsObject();

                if (innerContinuation != null)
                {
                    return this.TryGetStateMachineFromDelegate(innerContinuation.Value);
                }
            }
        }

        // No target, an unrecognised target type, or a wrapper without an inner continuation all
        // end here with null.
        return null;
    }
}
