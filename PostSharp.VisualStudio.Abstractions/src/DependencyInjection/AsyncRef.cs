/*
 * Wraps a task that yields a service and offers both an awaited path and synchronous checks.
 * GetValueAsync awaits the task and, for an IAsyncInitializedService result, its initialization.
 * Value and IsAvailable never wait: both require a completed task and, when the flag is set, a
 * result reporting IsInitialized, with Value throwing where IsAvailable returns false.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    public readonly struct AsyncRef<T>
        where T : class
    {
        /// <summary>
        /// When true, the task's result is cast to AsyncInitializedObject and must report
        /// IsInitialized before Value or IsAvailable accept it.
        /// </summary>
        private readonly bool _isAsyncInitializedDeclaringType;
        private readonly Task<T> _task;
        private readonly Type _declaringType;

        public AsyncRef( Task<T> task, Type declaringType, bool isAsyncInitializedDeclaringType )
        {
            this._task = task;
            this._declaringType = declaringType;
            this._isAsyncInitializedDeclaringType = isAsyncInitializedDeclaringType;
        }

        public async Task<T> GetValueAsync( CancellationToken cancellationToken = default )
        {
            T service;

            // A completed task is awaited directly; WithCancellation only lets the token abandon
            // the wait, while the underlying task keeps running.
            if ( this._task.IsCompleted )
            {
                service = await this._task;
            }
            else
            {
                service = await this._task.WithCancellation( cancellationToken );
            }

            if ( service is IAsyncInitializedService asyncInitialized )
            {
                // Records the declaring type as waiting on the service's runtime type only while
                // initialization is awaited; disposal removes the link even when
                // WhenInitializedAsync throws or is cancelled.
                using ( DependencyInitializationDeadlockDetector.WaitingForDependency( this._declaringType, asyncInitialized.GetType() ) )
                {
                    await asyncInitialized.WhenInitializedAsync( cancellationToken );
                }
            }

            return service;
        }
        
        public T Value
        {
            get
            {
                if (!this._task.IsCompleted)
                {
                    throw new AssertionFailedException( $"The service '{typeof( T )}' has not been initialized." );
                }

                var task = this._task.Result;

                if (this._isAsyncInitializedDeclaringType && !((AsyncInitializedObject) (object) task).IsInitialized )
                {
                    throw new AssertionFailedException($"The service '{typeof( T )}' has not been initialized.");
                }

                return task;
            }
        }

        public bool IsNull => this._task == null;

        public bool IsAvailable
        {
            get
            {
                if ( !this._task.IsCompleted )
                {
                    return false;
                }
                
                if ( this._isAsyncInitializedDeclaringType && !((AsyncInitializedObject) (object) this._task.Result ).IsInitialized )
                {
                    return false;
                }

                return true;
            }
        }

        public Task WhenAvailableAsync( CancellationToken cancellationToken ) => this.GetValueAsync( cancellationToken );
    }
}
