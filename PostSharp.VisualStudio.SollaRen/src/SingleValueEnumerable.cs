/*
 * Wraps one value as a sequence that yields it once on each enumeration.
 */
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.SollaRen;

/// <summary>
/// A sequence of one value.
/// </summary>
internal sealed class SingleValueEnumerable<T> : IEnumerable<T>
{
    private readonly T _value;

    public SingleValueEnumerable( T value ) => this._value = value;

    public IEnumerator<T> GetEnumerator()
    {
        // A null value is yielded too, so every enumeration gives exactly one element.
        yield return this._value;
    }

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}
