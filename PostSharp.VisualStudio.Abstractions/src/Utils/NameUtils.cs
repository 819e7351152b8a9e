using System;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
	public static class NameUtils
	{
		private static readonly char[] _parseMemberNameTokens = new[] { '<', '>', '.' };

		public static void SplitFullTypeName( string fullTypeName, out string ns, out string typeName )
		{
			// No dot gives a null namespace and the whole string as type name; generic arguments
			// with dots are not handled here.
			int lastDot = fullTypeName.LastIndexOf('.');

			if (lastDot < 0) {
				ns = null;
				typeName = fullTypeName;
			} else {
				ns = fullTypeName.Substring(0, lastDot);
				typeName = fullTypeName.Substring(lastDot + 1);
			}
		}

		public static string TrimAttributeName( string attributeName )
		{
			// remove the 'Attribute' suffix typical for attribute names
			if (attributeName.EndsWith("Attribute")) {
				// Only a trailing suffix is removed, so "Attribute" alone becomes an empty string.
				attributeName = attributeName.Substring(0, attributeName.Length - "Attribute".Length);
			}

			return attributeName;
		}

		public static string GetTrimmedAttributeName( string attributeName )
		{
			string ns, nonQualifiedName;

			SplitFullTypeName(attributeName, out ns, out nonQualifiedName);
			nonQualifiedName = TrimAttributeName(nonQualifiedName);
			return nonQualifiedName;
		}

		public static string GetShortTypeName( string typeName )
		{
			// It might be a generic type (with or without namespace). We don't want generic type arguments.
			// We want '<' from end of name so we scan only remaining string
			// which should be something like 
			//            "Namespace.ShortTypeName".

			SplitDottedName(typeName, out _, out var shortTypeName );
			// Cuts generic arguments, so "NS.List<T>" gives "List".
			int idx = shortTypeName.IndexOf('<');
			return idx < 0 ? shortTypeName : shortTypeName.Substring(0, idx);
		}

		public static void SplitDottedName( string fullName, out string left, out string right )
		{
			int c;
			int i = 0;
			// dotOutsideArgs is used to assure we take the outer-most possibly-correct dot.
			int dotOutsideArgs = -1;
			int typeParameterNesting = 0; // In possibly nested generic types

			// A token at index zero also ends the loop because the condition is greater than zero.
			while ( (c = fullName.IndexOfAny(_parseMemberNameTokens, i)) > 0 ) {
				switch (fullName[c]) {
				  case '<':
					  typeParameterNesting++;
					  break;
				  case '>':
					  typeParameterNesting--;
					  break;
				  case '.':
					  // Dots inside generic arguments are ignored, so "A.B<C.D>" splits into "A"
					  // and "B<C.D>".
					  if (typeParameterNesting == 0) {
						  dotOutsideArgs = c;
					  }

					  break;
				}

				c++;
				i = c;

				// Stops at the end because IndexOfAny would otherwise be asked to start past the
				// string.
				if (i == fullName.Length) break;
			}

			// A dot at index zero is treated as no dot, giving a null left part.
			if (dotOutsideArgs > 0) {
				left = fullName.Substring(0, dotOutsideArgs);
				right = fullName.Substring(dotOutsideArgs + 1);
			} else {
				left = null;
				right = fullName;
			}
		}
	}
}
