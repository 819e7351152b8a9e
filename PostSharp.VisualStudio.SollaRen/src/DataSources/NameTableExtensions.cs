/*
 * Interns strings in an XML NameTable, passing null values and null lists through unchanged
 * instead of handing them to NameTable.Add.
 */
using System.Collections.Generic;
using System.Xml;

namespace PostSharp.VisualStudio.SollaRen.DataSources;

internal static class NameTableExtensions
{
    public static string? AddSafe( this NameTable nameTable, string? value )
    {
        if (value is null)
        {
            return null;
        }

        return nameTable.Add( value );
    }

    public static string?[]? AddSafe( this NameTable nameTable, IList<string?>? value )
    {
        if (value is null)
        {
            return null;
        }

        // A new array of the same length keeps each entry at its index, and null entries stay
        // null.
        var x = new string?[value.Count];

        for (var i = 0; i < x.Length; i++)
        {
            x[i] = nameTable.AddSafe( value[i] );
        }

        return x;
    }
}
