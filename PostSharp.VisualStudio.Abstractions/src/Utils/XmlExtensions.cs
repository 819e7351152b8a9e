/*
 * Adds an XElement extension that returns a named attribute's value, or null when the element
 * lacks that attribute.
 */
using System.Xml.Linq;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Abstractions.Utils;

internal static class XmlExtensions
{
    public static string? AttributeValue( [Required] this XElement element, [Required] string attributeName )
    {
        var attribute = element.Attribute( attributeName );
        return attribute?.Value;
    }
}
