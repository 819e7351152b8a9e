/*
 * Accepts input only when it converts to an int of zero or more.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.Abstractions.View
{
	public class NonnegativeIntegerValidationRule : ValidationRule
	{
		public override ValidationResult Validate( object value, CultureInfo cultureInfo )
		{
			try
			{
				if( Convert.ToInt32( value ) < 0 )
				{
					// It is a negative number
					return new ValidationResult( false, "You must type in 0 or a positive integer." );
				}

				return new ValidationResult( true, null );
			}
			catch
			{
				// Conversion failures, such as text that is not a number or a value beyond the
				// Int32 range, end up here.
				return new ValidationResult( false, "You must type in an integer." );
			}
		}
	}
}
