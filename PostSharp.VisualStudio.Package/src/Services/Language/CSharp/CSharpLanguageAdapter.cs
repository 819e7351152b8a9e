/*
 * Implements the language adapter for C# on top of Roslyn. It maps syntax nodes to their declaring
 * nodes, identifiers, identifier locations, code-element kinds and symbols, and it builds
 * class-view names and code enhancers for transformation specs. Syntax walking is handed to static
 * visitors and factories that every call shares. The adapter's only other state is the imported
 * workspace reference. GetRewriterAsync is the only asynchronous path, and it waits for the
 * workspace only when it builds a command enhancer.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp
{
    [ImmutableAttribute]
    internal sealed class CSharpLanguageAdapter : LanguageAdapter
    {
        /// <summary>
        /// Matches the compiler-generated name of an auto-property's backing field, e.g.
        /// "&lt;Name&gt;k__BackingField" for a property Name, with the named group capturing
        /// "Name".
        /// </summary>
        private static readonly Regex _propertyBackingFieldRegex = new Regex( "<(?<property>\\w+)>k__BackingField" );

        /// <summary>
        /// These helpers are held in static fields, so every call on every adapter uses the same
        /// instances.
        /// </summary>
        private static readonly CSharpDeclaringNodeVisitor _declaringNodeVisitor = new CSharpDeclaringNodeVisitor();

        private static readonly CSharpIdentifierLocationVisitor _identifierLocationVisitor = new CSharpIdentifierLocationVisitor();

        private static readonly CSharpSyntaxNodeIdentifierFactory _identificationFactory = new CSharpSyntaxNodeIdentifierFactory();

        public static readonly CSharpLanguageAdapter Instance = new CSharpLanguageAdapter();

        /// <summary>
        /// The workspace is resolved lazily through AsyncRef, and only GetRewriterAsync reads it.
        /// </summary>
        [Import]
        private AsyncRef<VisualStudioWorkspace> WorkspaceService { get; set; }

        public override string LanguageName => "C#";

        public override string GetClassViewName( DeclarationInfo declaration, ClassViewNameOptions options )
        {
            // The builder appends into the supplied StringBuilder instead of returning a string,
            // so the text is read back once building finishes.
            CSharpClassViewNameBuilder builder = new CSharpClassViewNameBuilder();
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            builder.BuildClassViewName( stringBuilder, declaration, options );
            return stringBuilder.ToString();
        }

        public override SyntaxNode GetDeclaringNode( SyntaxNode node )
        {
            return _declaringNodeVisitor.Visit( node );
        }

        public override SyntaxNodeIdentifier GetIdentifier( SyntaxNode node )
        {
            return _identificationFactory.Create( node );
        }

        public override Microsoft.CodeAnalysis.Location GetIdentifierLocation( SyntaxNode node )
        {
            return _identifierLocationVisitor.Visit( node );
        }

        public override DeclarationKind GetDisplayDeclarationKind( DeclarationInfo declaration )
        {
            // A field whose name matches the backing-field pattern is shown as a property, so
            // auto-property storage appears as the property it serves. The && short-circuits, so
            // the cast to FieldDeclarationInfo runs only when Kind is Field.
            if (declaration.Kind == DeclarationKind.Field && _propertyBackingFieldRegex.IsMatch( ((FieldDeclarationInfo)declaration).MemberName ))
            {
                return DeclarationKind.Property;
            }

            return declaration.Kind;
        }

        public override CodeElementKind ToCodeElementKind( SyntaxNode node )
        {
            // VariableDeclarator covers each name inside a field declaration, and accessors count
            // as members in their own right. Any kind not listed here, e.g. a record declaration,
            // a file-scoped namespace or a statement, maps to Unknown.
            return node.Kind() switch {
                SyntaxKind.VariableDeclarator or
                SyntaxKind.EnumMemberDeclaration or
                SyntaxKind.FieldDeclaration or
                SyntaxKind.EventFieldDeclaration or
                SyntaxKind.MethodDeclaration or
                SyntaxKind.OperatorDeclaration or
                SyntaxKind.ConversionOperatorDeclaration or
                SyntaxKind.ConstructorDeclaration or
                SyntaxKind.DestructorDeclaration or
                SyntaxKind.PropertyDeclaration or
                SyntaxKind.EventDeclaration or
                SyntaxKind.IndexerDeclaration or
                SyntaxKind.GetAccessorDeclaration or
                SyntaxKind.SetAccessorDeclaration or
                SyntaxKind.AddAccessorDeclaration or
                SyntaxKind.RemoveAccessorDeclaration
                  => CodeElementKind.Member,
                SyntaxKind.Parameter
                  => CodeElementKind.Parameter,
                SyntaxKind.ClassDeclaration or
                SyntaxKind.StructDeclaration or
                SyntaxKind.InterfaceDeclaration or
                SyntaxKind.EnumDeclaration or
                SyntaxKind.DelegateDeclaration
                  => CodeElementKind.Type,
                SyntaxKind.NamespaceDeclaration
                  => CodeElementKind.Namespace,
                _ => CodeElementKind.Unknown,
            };
        }

        public override bool IsInterface( SyntaxNode node )
        {
            // Only the interface declaration node itself is matched; a member node inside an
            // interface returns false.
            return node.IsKind( SyntaxKind.InterfaceDeclaration );
        }

        /// <summary>
        /// A property has auto accessors when it is declared with accessors that have no body.
        /// </summary>
        public override bool HasAutoAccessor( IPropertySymbol propertySymbol, CancellationToken cancellationToken )
            => propertySymbol.DeclaringSyntaxReferences.Select( r => r.GetSyntax( cancellationToken ) )
                .OfType<Microsoft.CodeAnalysis.CSharp.Syntax.PropertyDeclarationSyntax>()
                .Any( p => p.AccessorList != null && p.AccessorList.Accessors.All( a => a.Body == null && a.ExpressionBody == null ) );

        public override ISymbol ToSymbol( SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors, CancellationToken cancellationToken )
        {
            // The findSymbolInAncestors flag is passed on unchanged, so its handling lives in the
            // converter.
            return CSharpSyntaxNodeToSymbolConverter.ToSymbol( node, semanticModel, findSymbolInAncestors, cancellationToken );
        }
        public override async ValueTask<ICodeEnhancer> GetRewriterAsync( ICodeEnhancementSpec spec, CancellationToken cancellationToken )
        {
            // Specs are tested by runtime type in order. Adding an attribute needs no workspace,
            // so that branch returns without awaiting.
            var addAttributeSpec = spec as AddCustomAttributeSpec;
            if (addAttributeSpec != null)
            {
                return new CSharpAddCustomAttributeCodeEnhancer( addAttributeSpec );
            }

            var addCommandSpec = spec as AddCommandSpec;
            if (addCommandSpec != null)
            {
                // The await completes once the lazily imported workspace is available, and it
                // observes the caller's cancellation token.
                var workspace = await this.WorkspaceService.GetValueAsync( cancellationToken );
                return new CSharpAddCommandEnhancer( addCommandSpec, workspace );
            }

            // Any spec type other than the two handled above ends in an assertion failure rather
            // than a null enhancer.
            throw new PostSharp.Patterns.AssertionFailedException();
        }
    }
}
