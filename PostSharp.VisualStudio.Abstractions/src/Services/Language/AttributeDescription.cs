/*
 * Holds a description of an attribute: its name, its property descriptions, and its argument and
 * import strings, all set once at construction.
 */
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Abstractions.Services.Language;

[Immutable]
public class AttributeDescription
{
    public AttributeDescription(
        string name = null,
        ImmutableList<AttributePropertyDescription> properties = null,
        ImmutableList<string> arguments = null,
        ImmutableList<string> imports = null )
    {
        // Name is stored as given, so it may stay null.
        this.Name = name;
        // Null lists are replaced with empty ones, so readers of the three list properties need no
        // null checks.
        this.Properties = properties ?? ImmutableList<AttributePropertyDescription>.Empty;
        this.Arguments = arguments ?? ImmutableList<string>.Empty;
        this.Imports = imports ?? ImmutableList<string>.Empty;
    }

    public string Name { get; }

    [Child]
    public ImmutableList<AttributePropertyDescription> Properties { get; }

    [Child]
    public ImmutableList<string> Arguments { get; }
    
    [Child]
    public ImmutableList<string> Imports { get; }
}
