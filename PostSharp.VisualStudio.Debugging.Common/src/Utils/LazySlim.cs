using System;
using System.IO;
using Microsoft.VisualStudio.Debugger.Clr;

namespace PostSharp.VisualStudio.Debugging.Common.Utils
{
    /// <summary>
    /// A value computed on first use from its owner and a state given upfront, without allocating a delegate
    /// closure per owner. Without a factory, the value is given upfront.
    /// </summary>
    internal struct LazySlim<TOwner, TState, TValue>
    {
        private readonly TState _state;
        private readonly Func<TOwner, TState, TValue>? _factory;
        private TValue _value;
        private bool _hasValue;

        public LazySlim( TValue value )
        {
            this._state = default!;
            this._factory = null;
            this._value = value;
            this._hasValue = true;
        }

        public LazySlim( TState state, Func<TOwner, TState, TValue> factory )
        {
            this._state = state;
            this._factory = factory;
            this._value = default!;
            this._hasValue = false;
        }

        public TValue GetValue( TOwner owner )
        {
            if ( !this._hasValue )
            {
                this._value = this._factory!( owner, this._state );
                this._hasValue = true;
            }

            return this._value;
        }
    }

    /// <summary>A value computed on first use from its owner.</summary>
    internal struct LazySlim<TOwner, TValue>
    {
        private readonly Func<TOwner, TValue> _factory;
        private TValue _value;
        private bool _hasValue;

        public LazySlim( Func<TOwner, TValue> factory )
        {
            this._factory = factory;
            this._value = default!;
            this._hasValue = false;
        }

        public TValue GetValue( TOwner owner )
        {
            if ( !this._hasValue )
            {
                this._value = this._factory( owner );
                this._hasValue = true;
            }

            return this._value;
        }
    }

    internal static class DkmModuleExtensions
    {
        /// <summary>Whether the module is the aspect framework's library.</summary>
        public static bool IsPostSharpDll( this DkmClrModuleInstance module )
            => string.Equals( Path.GetFileName( module.Name ), "PostSharp.dll", StringComparison.OrdinalIgnoreCase );
    }
}
