using System.Threading.Tasks;

namespace PostSharp.Settings.Utilities.ValueTaskConversion
{
    public static class ValueTaskConversionExtensions
    {
        /// <summary>A completed <see cref="ValueTask{TResult}"/> of the value.</summary>
        public static ValueTask<T> ToValueTask<T>( this T value ) => new( value );
    }
}
