/*
 * Walks a C# syntax tree with its semantic model and reports each declaration it meets (types,
 * methods, parameters, properties, indexers, accessors, operators, fields and events) to the
 * builder as the line span of a chosen token plus a name built from the declared symbol. Members
 * the source never spells out, such as a default constructor, property backing fields and event
 * add/remove accessors, are reported as hidden elements on the same token, each with a parent
 * name. Every Visit override records first and then calls base, so nested declarations are reached
 * too, and each visited node checks for cancellation.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using System;
using System.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.Language; 

[Immutable]
internal class CSharpEnhancedCodeElementsSyntaxWalker : CSharpSyntaxWalker
{
    /// <summary>
    /// [Reference] marks the builder and semantic model as objects the walker only points to, not
    /// ones it holds as children.
    /// </summary>
    [Reference]
    private readonly RoslynEnhancedCodeElementsBuilder _builder;
    [Reference]
    private readonly SemanticModel _semanticModel;
    private CancellationToken _cancellationToken;


    /// <summary>
    /// SyntaxWalkerDepth.Node makes the walker visit nodes only, not tokens or trivia.
    /// </summary>
    public CSharpEnhancedCodeElementsSyntaxWalker(SemanticModel semanticModel, RoslynEnhancedCodeElementsBuilder builder, CancellationToken cancellationToken)
        : base(SyntaxWalkerDepth.Node)
    {
        _builder = builder;
        _semanticModel = semanticModel;
        _cancellationToken = cancellationToken;
    }


    private string GetDeclarationInfoName(ISymbol symbol) => symbol.GetDeclarationInfoName();


    public override void DefaultVisit(SyntaxNode node)
    {
        // Every node passes through here, so a cancelled token stops the walk by throwing before
        // the next node is visited.
        _cancellationToken.ThrowIfCancellationRequested();
        base.DefaultVisit(node);
    }

    private void AddElement(SyntaxToken token)
    {
        // Uses the symbol declared by the token's parent node, so it fits tokens such as
        // Identifier whose parent is the declaration itself.
        AddElement(token, GetDeclarationInfoName(_semanticModel.GetDeclaredSymbol( token.Parent)));
    }


    private void AddElement(SyntaxToken token, string declarationInfoFullName)
    {
        _builder.AddElement(token.SyntaxTree.GetLineSpan(token.Span), declarationInfoFullName);
    }


    private void AddHiddenElement(SyntaxToken token, string declarationInfoFullName, string parentDeclarationInfoFullName, string displayName, string semantic)
    {
        _builder.AddHiddenElement(token.SyntaxTree.GetLineSpan(token.Span), declarationInfoFullName, parentDeclarationInfoFullName, displayName, semantic);
    }


    private void AddElement(SyntaxToken token, string declarationInfoFullName, string displayName, string semantic)
    {
        _builder.AddElement(token.SyntaxTree.GetLineSpan(token.Span), declarationInfoFullName, displayName, semantic);
    }


    public override void VisitClassDeclaration(ClassDeclarationSyntax node)
    {
        var declarationInfoName = GetDeclarationInfoName(_semanticModel.GetDeclaredSymbol(node));
        AddElement(node.Identifier, declarationInfoName);

        // When HasNonDefaultConstructor is false, a hidden constructor is attached to the class
        // name; for a class named N.C this is N.C..ctor with parent N.C.
        if (!node.HasNonDefaultConstructor())
        {
            AddHiddenElement(node.Identifier, declarationInfoName + "..ctor", declarationInfoName, null, null);
        }

        base.VisitClassDeclaration(node);
    }


    public override void VisitInterfaceDeclaration(InterfaceDeclarationSyntax node)
    {
        AddElement(node.Identifier);
        base.VisitInterfaceDeclaration(node);
    }


    public override void VisitStructDeclaration(StructDeclarationSyntax node)
    {
        AddElement(node.Identifier);
        base.VisitStructDeclaration(node);
    }


    public override void VisitDelegateDeclaration(DelegateDeclarationSyntax node)
    {
        AddElement(node.Identifier);
        base.VisitDelegateDeclaration(node);
    }
    public override void VisitMethodDeclaration(MethodDeclarationSyntax node)
    {
        AddElement(node.Identifier);
        base.VisitMethodDeclaration(node);
    }


    public override void VisitParameter(ParameterSyntax node)
    {
        // The parameter's parent is its parameter list, and that list's parent is the declaration
        // owning it; when no symbol is declared there, the parameter is skipped.
        var methodDeclarationNode = node.Parent.Parent;

        var declarationInfo = _semanticModel.GetDeclaredSymbol(methodDeclarationNode);

        if (declarationInfo == null)
        {
            return;
        }

        // An indexer's declared symbol is a property, so its parameters are registered once under
        // each accessor that exists.
        if (declarationInfo.Kind == SymbolKind.Property)
        {
            var property = (IPropertySymbol)declarationInfo;

            if (property.GetMethod != null)
            {
                VisitParameter(node, property.GetMethod);
            }

            if (property.SetMethod != null)
            {
                VisitParameter(node, property.SetMethod);
            }
        }
        else
        {
            VisitParameter(node, declarationInfo);
        }

    }


    private void VisitParameter(ParameterSyntax node, ISymbol methodSymbol)
    {
        // The name is the owner's name, then "@", then the parameter's spelling in source.
        var declarationInfoName = GetDeclarationInfoName(methodSymbol) + "@" + node.Identifier.Text;
        AddElement(node.Identifier, declarationInfoName);
    }


    public override void VisitPropertyDeclaration(PropertyDeclarationSyntax node)
    {
        var propertySymbol = _semanticModel.GetDeclaredSymbol(node);
        var name = GetDeclarationInfoName(propertySymbol);

        AddElement(node.Identifier, name);
        // Both hidden entries share the backing field name; only their display name and semantic
        // differ.
        AddHiddenElement(node.Identifier, GetBackingFieldDeclarationInfoName(propertySymbol), name, "Backing field", null);
        AddHiddenElement(node.Identifier, GetBackingFieldDeclarationInfoName(propertySymbol), name, "Backing field initializer", "OnInstanceInitialized");

        // When HasGetter is false, a hidden backing field getter is still recorded on the property
        // name.
        if (!node.HasGetter())
        {
            AddHiddenElement(node.Identifier, GetBackingFieldDeclarationInfoName(propertySymbol), name, "Backing field getter", "Getter");

            var dotIndex = name.LastIndexOf('.');

            // An arrow-expression property (`int X => expr;`) has no AccessorDeclarationSyntax node
            // in its getter slot — it has an ExpressionBody. Register the getter on the `=>`.
            if (dotIndex != -1 && node.ExpressionBody?.ArrowToken != default)
            {
                // For a name N.C.P the last dot is at index 3, giving N.C. + get_ + P = N.C.get_P.
                var getterName = name.Substring(0, dotIndex + 1) + "get_" + name.Substring(dotIndex + 1);
                AddElement(node.ExpressionBody.ArrowToken, getterName);
            }
        }

        base.VisitPropertyDeclaration(node);
    }


    public override void VisitIndexerDeclaration(IndexerDeclarationSyntax node)
    {
        AddElement(node.ThisKeyword);
        base.VisitIndexerDeclaration(node);
    }

    private void AddPropertyAccessor(AccessorDeclarationSyntax node, string displayName, string semantic)
    {
        var accessorSymbol = _semanticModel.GetDeclaredSymbol(node);

        var declarationInfoName = GetDeclarationInfoName(accessorSymbol);
        // The accessor's parent is its accessor list and the list's parent is the property,
        // indexer or event declaration.
        var propertySymbol = _semanticModel.GetDeclaredSymbol(node.Parent.Parent);
        var backingFieldDeclarationInfoName = GetBackingFieldDeclarationInfoName(propertySymbol);
        // Nothing is recorded if either name is null or empty.
        if (string.IsNullOrEmpty(declarationInfoName) || string.IsNullOrEmpty(backingFieldDeclarationInfoName))
            return;
        AddElement(node.Keyword, declarationInfoName, displayName, semantic);
        AddHiddenElement(node.Keyword, backingFieldDeclarationInfoName, declarationInfoName, displayName, semantic);
    }

    private void AddEventAccessor(AccessorDeclarationSyntax node, string prefix, string displayName, string semantic)
    {
        var declarationInfoName = GetEventAccessorDeclarationInfoName(node.Parent.Parent, prefix);

        if (string.IsNullOrEmpty(declarationInfoName))
            return;

        AddElement(node.Keyword, declarationInfoName, displayName, semantic);
    }

    public override void VisitAccessorDeclaration(AccessorDeclarationSyntax node)
    {
        // Any other keyword, such as init, records nothing here but is still walked by base.
        switch (node.Keyword.Text)
        {
            case "set":
                AddPropertyAccessor(node, "Backing field setter", "Setter");
                break;
            case "get":
                AddPropertyAccessor(node, "Backing field getter", "Getter");
                break;
            case "add":
                AddEventAccessor(node, "add", "AddOn", "Add semantic");
                break;
            case "remove":
                AddEventAccessor(node, "remove", "RemoveOn", "Remove semantic");
                break;
        }
        base.VisitAccessorDeclaration(node);
    }


    public override void VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
    {
        AddElement(node.Identifier);
        base.VisitConstructorDeclaration(node);
    }


    public override void VisitDestructorDeclaration(DestructorDeclarationSyntax node)
    {
        AddElement(node.Identifier);
        base.VisitDestructorDeclaration(node);
    }


    public override void VisitOperatorDeclaration(OperatorDeclarationSyntax node)
    {
        AddElement(node.OperatorKeyword);
        base.VisitOperatorDeclaration(node);
    }


    public override void VisitConversionOperatorDeclaration(ConversionOperatorDeclarationSyntax node)
    {
        AddElement(node.OperatorKeyword);
        base.VisitConversionOperatorDeclaration(node);
    }


    public override void VisitFieldDeclaration(FieldDeclarationSyntax node)
    {
        foreach (var variable in node.Declaration.Variables)
        {
            // One field declaration can hold several variables; each gets its own element on its
            // identifier.
            AddElement(variable.Identifier);
        }

        base.VisitFieldDeclaration(node);
    }


    public override void VisitEventDeclaration(EventDeclarationSyntax node)
    {
        // The declared symbol here is the event itself, so this name, though called containing
        // type, is the event's own name and serves as parent of its hidden accessors.
        var containingTypeFullName = GetDeclarationInfoName(_semanticModel.GetDeclaredSymbol(node));

        AddElement(node.Identifier);

        // An accessor not written in source gets a hidden entry; a written one is recorded by
        // VisitAccessorDeclaration instead.
        if (!node.HasOnAdd())
        {
            AddHiddenElement(node.Identifier, GetEventAccessorDeclarationInfoName(node, "add"), containingTypeFullName, null, null);
        }

        if (!node.HasOnRemove())
        {
            AddHiddenElement(node.Identifier, GetEventAccessorDeclarationInfoName(node, "remove"), containingTypeFullName, null, null);
        }

        base.VisitEventDeclaration(node);
    }
    public override void VisitEventFieldDeclaration(EventFieldDeclarationSyntax node)
    {
        foreach (var variable in node.Declaration.Variables)
        {
            var containingTypeFullName = GetDeclarationInfoName(_semanticModel.GetDeclaredSymbol(variable));

            AddElement(variable.Identifier);
            // A field-like event declares no accessor bodies, so both add and remove are always
            // registered as hidden entries for each variable.
            AddHiddenElement(variable.Identifier, GetEventAccessorDeclarationInfoName(variable, "add"), containingTypeFullName, null, null);
            AddHiddenElement(variable.Identifier, GetEventAccessorDeclarationInfoName(variable, "remove"), containingTypeFullName, null, null);
        }

        base.VisitEventFieldDeclaration(node);
    }


    private string GetEventAccessorDeclarationInfoName(SyntaxNode eventSyntax, string prefix)
    {
        // The cast assumes the syntax declares an event; both the event declaration and its
        // variable declarator are passed here.
        var eventSymbol = (IEventSymbol)_semanticModel.GetDeclaredSymbol(eventSyntax);

        var containingTypeFullName = GetDeclarationInfoName(eventSymbol.ContainingType);
        var fieldTypeFullName = GetDeclarationInfoName(eventSymbol.Type);

        // With a containing type N.C, prefix add, event Changed and a type named T, this yields
        // N.C.add_Changed(T).
        return containingTypeFullName + "." + prefix + "_" + eventSymbol.Name + "(" + fieldTypeFullName + ")";
    }


    private string GetBackingFieldDeclarationInfoName(ISymbol propertySymbol)
    {
        // For property P in type N.C this gives N.C.<P>k__BackingField.
        return GetDeclarationInfoName(propertySymbol.ContainingType) + ".<" + propertySymbol.Name + ">k__BackingField";
    }
}
