/*
 * Answers language-neutral editor questions for Visual Basic code: display names, declaring nodes,
 * identifier locations, element kinds, symbols, and rewriters for requested edits. Most calls
 * delegate to shared static visitor, factory or converter helpers, so one adapter instance serves
 * every caller. The display-kind mapping reports compiler-generated backing fields as properties.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using PostSharp.Patterns;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services.Language.VisualBasic;

[Immutable]
sealed class VisualBasicLanguageAdapter : LanguageAdapter
{
    /// <summary>
    /// Matches compiler-generated backing-field names such as "&lt;Count&gt;k__BackingField" and
    /// captures "Count" in the "property" group. Only IsMatch is used, and the pattern is
    /// unanchored, so the match may sit anywhere in the name.
    /// </summary>
    private static readonly Regex _propertyBackingFieldRegex = new("<(?<property>\\w+)>k__BackingField");
    /// <summary>
    /// These helpers are created once and reused by every call on this adapter.
    /// </summary>
    private static readonly VisualBasicDeclaringNodeVisitor _declaringNodeVisitor = new();
    private static readonly VisualBasicIdentifierLocationVisitor _identifierLocationVisitor = new();
    private static readonly VisualBasicSyntaxNodeIdentifierFactory _syntaxNodeIdentificationFactory = new();

    // The singleton instance used thought the code because the information that is returned by this class is static and does not depend on the workspace.  
    public static readonly VisualBasicLanguageAdapter Instance = new();

    public override string LanguageName => "Visual Basic";

    public override string GetClassViewName(DeclarationInfo declaration, ClassViewNameOptions options)
    {
        // A new builder is made per call, and the name is accumulated into the StringBuilder
        // passed to it.
        var builder = new VisualBasicClassViewNameBuilder();
        var stringBuilder = new StringBuilder();
        builder.BuildClassViewName(stringBuilder, declaration, options);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// The result is nullable, so callers must handle a node that has no declaring node.
    /// </summary>
    public override SyntaxNode? GetDeclaringNode(SyntaxNode node) => _declaringNodeVisitor.Visit(node);

    /// <summary>
    /// An auto-implemented property is declared by a property statement alone, with no property block.
    /// </summary>
    public override bool HasAutoAccessor(IPropertySymbol propertySymbol, CancellationToken cancellationToken)
        => propertySymbol.DeclaringSyntaxReferences.Select(r => r.GetSyntax(cancellationToken))
            .OfType<Microsoft.CodeAnalysis.VisualBasic.Syntax.PropertyStatementSyntax>()
            .Any(p => p.Parent is not Microsoft.CodeAnalysis.VisualBasic.Syntax.PropertyBlockSyntax);

    public override Microsoft.CodeAnalysis.Location GetIdentifierLocation(SyntaxNode node)
    {
        return _identifierLocationVisitor.Visit(node);
    }

    public override SyntaxNodeIdentifier GetIdentifier(SyntaxNode node)
    {
        return _syntaxNodeIdentificationFactory.Create(node);
    }

    public override DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration)
    {
        switch (declaration.Kind)
        {
            // The cast assumes every declaration of kind Field is a FieldDeclarationInfo. For
            // example, "<Name>k__BackingField" is displayed as Property, while a plain field
            // "_name" keeps kind Field.
            case DeclarationKind.Field when _propertyBackingFieldRegex.IsMatch(((FieldDeclarationInfo)declaration).MemberName):
                return DeclarationKind.Property;

            default:
                return declaration.Kind;

        }
    }

    /// <summary>
    /// Returns an already-completed ValueTask, because no asynchronous work is needed to build the
    /// enhancer.
    /// </summary>
    public override ValueTask<ICodeEnhancer> GetRewriterAsync(ICodeEnhancementSpec spec, CancellationToken cancellationToken)
    {
        switch (spec)
        {
            case AddCustomAttributeSpec addCustomAttributeSpec:
                return new ValueTask<ICodeEnhancer>(new VisualBasicAddCustomAttributeEnhancer(addCustomAttributeSpec));

        }

        // Any spec other than AddCustomAttributeSpec reaches this line and throws.
        throw new AssertionFailedException();
    }


    /// <summary>
    /// Only statement and declarator kinds are listed, so block nodes such as ClassBlock or
    /// PropertyBlock fall to Unknown. A field statement and each of its variable declarators both
    /// map to MemberCodeElement.
    /// </summary>
    public override CodeElementKind ToCodeElementKind(SyntaxNode node)
    {
        switch (node.Kind())
        {
            case SyntaxKind.NamespaceStatement:
                return CodeElementKind.NamespaceCodeElement;
            case SyntaxKind.ModuleStatement:
            case SyntaxKind.StructureStatement:
            case SyntaxKind.InterfaceStatement:
            case SyntaxKind.ClassStatement:
            case SyntaxKind.EnumStatement:
            case SyntaxKind.DelegateSubStatement:
            case SyntaxKind.DelegateFunctionStatement:
                return CodeElementKind.TypeCodeElement;
            case SyntaxKind.EnumMemberDeclaration:
            case SyntaxKind.SubStatement:
            case SyntaxKind.FunctionStatement:
            case SyntaxKind.SubNewStatement:
            case SyntaxKind.EventStatement:
            case SyntaxKind.OperatorStatement:
            case SyntaxKind.PropertyStatement:
            case SyntaxKind.GetAccessorStatement:
            case SyntaxKind.SetAccessorStatement:
            case SyntaxKind.AddHandlerAccessorStatement:
            case SyntaxKind.RemoveHandlerAccessorStatement:
            case SyntaxKind.FieldDeclaration:
            case SyntaxKind.VariableDeclarator:
                return CodeElementKind.MemberCodeElement;
            case SyntaxKind.Parameter:
                return CodeElementKind.ParameterCodeElement;
            default:
                return CodeElementKind.Unknown;
        }
    }


    public override bool IsInterface(SyntaxNode node)
    {
        // Only the InterfaceStatement node matches, so the enclosing InterfaceBlock returns false.
        return node.IsKind(SyntaxKind.InterfaceStatement);
    }

    /// <summary>
    /// The findSymbolInAncestors flag is passed through to the converter unchanged.
    /// </summary>
    public override ISymbol? ToSymbol(SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors, CancellationToken cancellationToken) =>
        VisualBasicSyntaxNodeToSymbolConverter.ToSymbol(node, semanticModel, findSymbolInAncestors, cancellationToken);
}
