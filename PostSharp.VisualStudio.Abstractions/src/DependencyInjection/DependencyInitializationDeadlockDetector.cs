/*
 * Keeps process-wide static records of which types are waiting on which dependencies and which
 * methods are running. An initialization cycle or failure can then be reported with a snapshot of
 * both. WaitingForDependency and ExecutingMethod each add an entry and return a disposable cookie
 * whose Dispose removes it, so callers wrap the wait or the method body in a using block. Throw
 * and CreateDetailedException format whatever entries exist at the moment they are called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    public static class DependencyInitializationDeadlockDetector
    {
        /// <summary>
        /// Maps each waiting type to the set of types it awaits; the bool values carry no meaning.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ConcurrentDictionary<Type, bool>> _initializingTypes =
            new ConcurrentDictionary<Type, ConcurrentDictionary<Type, bool>>();

        private static readonly ConcurrentDictionary<string, bool> _executingMethods = new ConcurrentDictionary<string, bool>();

        public static IDisposable WaitingForDependency( Type waitingType, Type awaitedType )
        {
            // If another thread adds the inner dictionary between these calls, TryAdd fails and
            // TryGetValue still returns the stored one, so both threads share the same set.
            if ( !_initializingTypes.TryGetValue( waitingType, out var link ) )
            {
                _initializingTypes.TryAdd( waitingType, new ConcurrentDictionary<Type, bool>() );

                _initializingTypes.TryGetValue( waitingType, out link );
            }

            link.TryAdd( awaitedType, true );

            return new WaitingForDependencyCookie( waitingType, awaitedType );
        }

        public static IDisposable ExecutingMethod( Type type, string methodName )
        {
            var name = GetTypeName( type ) + "." + methodName;
            
            // Identical names share one entry: TryAdd leaves the existing one in place, and the
            // first cookie disposed removes it.
            _executingMethods.TryAdd( name, true );

            return new ExecutingMethodCookie( name );
        }

        private class ExecutingMethodCookie : IDisposable
        {
            private readonly string _name;

            public ExecutingMethodCookie( string name )
            {
                this._name = name;
            }
            
            public void Dispose()
            {
                _executingMethods.TryRemove( this._name, out _ );
            }
        }
        
        private class WaitingForDependencyCookie : IDisposable
        {
            private readonly Type _waitingType;
            private readonly Type _awaitedType;

            public WaitingForDependencyCookie( Type waitingType, Type awaitedType )
            {
                this._waitingType = waitingType;
                this._awaitedType = awaitedType;
            }

            public void Dispose()
            {
                if (_initializingTypes.TryGetValue( this._waitingType, out var link ) )
                {
                    link.TryRemove( this._awaitedType, out _ );
                }
            }
        }
        
        /// <summary>
        /// Prefixes only the enclosing type's short name, e.g. a nested Outer.Inner gives
        /// "Outer.Inner" and a top-level Foo gives "Foo"; namespaces are left out.
        /// </summary>
        private static string GetTypeName( Type type ) => ( type.DeclaringType == null ? "" : type.DeclaringType.Name + "." ) + type.Name;
        /// <summary>
        /// Lazy, so links are read when string.Join enumerates them; each reads like "Outer.Inner
        /// --&gt; Foo", with the awaited type's short name only.
        /// </summary>
        private static IEnumerable<string> GetLinks() => _initializingTypes.SelectMany( t => t.Value.Keys.Select( x => GetTypeName(t.Key) + " --> " + x.Name ) );

        public static void Throw()
        {
            var links = GetLinks();

            throw new VsxAssertionFailedException(@"Cycle in service initialization. The cycle may include:
" + string.Join("\n", links) + @"

" + @"The following methods are executing:
" + string.Join( "\n", _executingMethods.Keys ) );
        }

        public static Exception CreateDetailedException(Exception e)
        {
            var links = GetLinks();

            return new InvalidOperationException(@"Error in service initialization: " + e.Message + @"

Links being initialized:
" + string.Join("\n", links) + @"

" + @"The following methods are executing:
" + string.Join( "\n", _executingMethods.Keys ) + 
@"

See the inner exception for details.", e);
        }
    }
}
