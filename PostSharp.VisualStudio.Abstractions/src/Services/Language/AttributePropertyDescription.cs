using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;

namespace PostSharp.VisualStudio.Abstractions.Services.Language;

/// <summary>
/// Represents a single named argument of an Attribute, such as 
/// <c>[Required(AllowsEmptyStrings = true]</c>, where <c>AllowsEmptyStrings</c> is
/// the <see cref="Name"/> and <c>true</c> is the <see cref="Value"/>.
/// </summary>
[Immutable]
public class AttributePropertyDescription
{
    /// <summary>
    /// Both values are kept as given, with no null or empty check, and cannot change after
    /// construction.
    /// </summary>
    public AttributePropertyDescription(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }

    public string Value { get; }
}
