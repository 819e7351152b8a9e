using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
// ReSharper disable once RedundantUsingDirective

namespace PostSharp.VisualStudio.Abstractions.View.Converters;

/// <summary>
///     Implements the <see cref="IValueConverter" /> interface,
///     ensuring that the <see cref="Brush" /> instance is unwrapped, extracting the
///     <see cref="SolidColorBrush.Color" /> property.
/// </summary>
internal class BrushToColorConverter : IValueConverter
{
	/// <summary>
	///     Converts the specified <see cref="SolidColorBrush" /> to a <see cref="Color" />.
	/// </summary>
	/// <param name="value">
	///     The source data being passed to the target.
	/// </param>
	/// <param name="targetType">
	///     The type of the <paramref name="value" />.
	/// </param>
	/// <param name="parameter">
	///     Unused parameter
	/// </param>
	/// <param name="culture">
	///     Unused parameter
	/// </param>
	/// <returns>
	///     The <see cref="SolidColorBrush.Color" /> property of the converted <see cref="Brush" /> instance.
	/// </returns>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
		// A null value gives null; any brush that is not a SolidColorBrush throws
		// InvalidCastException because of the hard cast.
		return ((SolidColorBrush) value)?.Color;
	}

	/// <summary>
	///     Converts the specified <see cref="Color" /> to a <see cref="SolidColorBrush" />.
	/// </summary>
	/// <param name="value">
	///     The target data being passed to the source..
	/// </param>
	/// <param name="targetType">
	///     The type of the <paramref name="value" />.
	/// </param>
	/// <param name="parameter">
	///     Unused parameter.
	/// </param>
	/// <param name="culture">
	///     Unused parameter.
	/// </param>
	/// <returns>
	///     The specified <see cref="Color" /> converted to a  <see cref="SolidColorBrush" />.
	/// </returns>
	/// <exception cref="NotImplementedException">
	///     Not implemented.
	/// </exception>
	public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) {
		// One-way only; a two-way binding that writes back will throw here.
		throw new NotImplementedException();
	}
}
