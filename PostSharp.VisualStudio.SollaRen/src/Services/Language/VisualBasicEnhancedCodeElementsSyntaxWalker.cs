/*
 * Walks a Visual Basic syntax tree and reports declarations of classes, modules, methods,
 * constructors, operators, properties, events, variable declarators, accessors and parameters to
 * the shared builder. Each one is keyed by the declaration-info name of the symbol the semantic
 * model resolves. Each visit checks the cancellation token first, records the element at its name
 * or keyword token, and then calls the base visit so nested declarations are reached. Constructors
 * and accessors that the source leaves implicit are recorded as hidden children of their parent,
 * named by the accessor helpers at the end. The walker is thread-affine, so one instance is used
 * from one thread.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using System.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.Language
{
    [ThreadAffine]
    [Aggregatable]
    class VisualBasicEnhancedCodeElementsSyntaxWalker : VisualBasicSyntaxWalker
    {
        /// <summary>
        /// [Reference] fields point to objects shared with the caller rather than children owned by
        /// the walker.
        /// </summary>
        [Reference]
        private readonly RoslynEnhancedCodeElementsBuilder _builder;
        [Reference]
        private readonly SemanticModel _semanticModel;

        private CancellationToken _cancellationToken;

        /// <summary>
        /// SyntaxWalkerDepth.Node visits nodes only, not tokens or trivia; tokens are read from the
        /// nodes that hold them.
        /// </summary>
        public VisualBasicEnhancedCodeElementsSyntaxWalker(SemanticModel semanticModel, RoslynEnhancedCodeElementsBuilder builder, CancellationToken cancellationToken)
            : base(SyntaxWalkerDepth.Node)
        {
            _builder = builder;
            _semanticModel = semanticModel;
            _cancellationToken = cancellationToken;
        }
        
        public override void VisitClassStatement(ClassStatementSyntax node)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var declarationInfoName = GetDeclarationInfoName(_semanticModel.GetDeclaredSymbol(node));
            AddElement(node.Identifier, declarationInfoName);
            // When the helper reports no non-default constructor, a hidden constructor child is
            // added. For a class named N.C, its name is "N.C..ctor" and its parent is N.C.
            if (!node.HasNonDefaultConstructor())
            {
                AddHiddenElement(node.Identifier, declarationInfoName + "..ctor", declarationInfoName, null, null);
            }
            base.VisitClassStatement(node);
        }

        public override void VisitModuleStatement(ModuleStatementSyntax node)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            AddElement(node.Identifier);
            base.VisitModuleStatement(node);
        }

        public override void VisitMethodStatement(MethodStatementSyntax node)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            AddElement(node.Identifier);
            base.VisitMethodStatement(node);
        }

        public override void VisitSubNewStatement(SubNewStatementSyntax node)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            // A constructor has no identifier, so its New keyword marks its position.
            AddElement(node.NewKeyword);
            base.VisitSubNewStatement(node);
        }

        public override void VisitOperatorStatement(OperatorStatementSyntax node)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            // An operator is likewise located at its Operator keyword.
            AddElement(node.OperatorKeyword);
            base.VisitOperatorStatement(node);
        }

        public override void VisitPropertyStatement(PropertyStatementSyntax node)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var symbol = _semanticModel.GetDeclaredSymbol(node);
            var propertyName = GetDeclarationInfoName(symbol);
            AddElement(node.Identifier, propertyName);
            // A missing getter or setter is still recorded as a hidden child so aspect references
            // to the implied accessor can be shown. The getter name has no parentheses, as a method
            // without parameters; the setter name carries the property type in the parentheses.
            if (!node.HasGetter())
            {
                // For a property P in a type named N.C, the getter is N.C.get_P and the setter is
                // N.C.set_P(T). Here T is the declaration-info name of the property type.
                AddHiddenElement(node.Identifier, GetAccessorDeclarationInfoName(symbol, "get"), propertyName, null, null);
            }
            if (!node.HasSetter())
            {
                AddHiddenElement(node.Identifier, GetPropertyAccessorDeclarationInfoName(symbol, "set"), propertyName, null, null);
            }
            base.VisitPropertyStatement(node);
        }

        public override void VisitEventStatement(EventStatementSyntax node)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var symbol = _semanticModel.GetDeclaredSymbol(node);
            var declarationInfoName = GetDeclarationInfoName(symbol);
            AddElement(node.Identifier, declarationInfoName);
            // Each missing add, remove or raise accessor becomes a hidden child. Unlike the
            // property getter, all three names carry the event type in parentheses, as in
            // N.C.add_E(T).
            if (!node.HasAdder())
            {
                AddHiddenElement(node.Identifier, GetEventAccessorDeclarationInfoName(symbol, "add"), declarationInfoName, null, null);
            }
            if (!node.HasRemover())
            {
                AddHiddenElement(node.Identifier, GetEventAccessorDeclarationInfoName(symbol, "remove"), declarationInfoName, null, null);
            }
            if (!node.HasRaiser())
            {
                AddHiddenElement(node.Identifier, GetEventAccessorDeclarationInfoName(symbol, "raise"), declarationInfoName, null, null);
            }
            base.VisitEventStatement(node);
        }

        public override void VisitVariableDeclarator(VariableDeclaratorSyntax node)
        {
            // A declarator such as Dim a, b As Integer holds several names. Each is recorded on
            // its own, with its symbol resolved from the name's parent node, and cancellation is
            // checked per name.
            foreach (var name in node.Names)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                AddElement(name.Identifier);
            }
            base.VisitVariableDeclarator(node);
        }

        public override void VisitAccessorStatement(AccessorStatementSyntax node)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var symbol = _semanticModel.GetDeclaredSymbol(node);
            var declarationInfoName = GetDeclarationInfoName(symbol);
            // An explicit accessor is located at its accessor keyword and named after its own
            // symbol.
            AddElement(node.AccessorKeyword, declarationInfoName);
            base.VisitAccessorStatement(node);
        }

        public override void VisitParameter(ParameterSyntax node)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            // The parameter's parent is its parameter list, and that list's parent is the
            // declaring statement whose symbol qualifies the parameter name.
            var methodNode = node.Parent.Parent;
            var symbol = _semanticModel.GetDeclaredSymbol(methodNode);

            // When no symbol is declared there, the parameter is not recorded, and its children
            // are not visited either, because the base visit is skipped too.
            if (symbol is null)
            {
                return;
            }

            // A parameter of an indexed property is recorded once for each accessor that exists,
            // each time under that accessor's name. A property with both get and set therefore
            // yields two elements on the same token.
            if (symbol.Kind == SymbolKind.Property)
            {
                var propertySymbol = (IPropertySymbol) symbol;
                if (propertySymbol.GetMethod != null)
                {
                    VisitParameter(node, propertySymbol.GetMethod);
                }

                if (propertySymbol.SetMethod != null)
                {
                    VisitParameter(node, propertySymbol.SetMethod);
                }
            }
            else
            {
                VisitParameter(node, symbol);
            }
        }

        private void VisitParameter(ParameterSyntax node, ISymbol methodSymbol)
        {
            // The name is the declaration-info name of the method, then "@", then the parameter
            // text: parameter x of a method named M gives M@x.
            var declarationInfoName = string.Format(
                "{0}@{1}",
                GetDeclarationInfoName(methodSymbol),
                node.Identifier.Identifier.Text);

            AddElement(node.Identifier.Identifier, declarationInfoName);
        }

        private string GetDeclarationInfoName(ISymbol symbol)
        {
            return symbol.GetDeclarationInfoName();
        }

        /// <summary>
        /// Resolves the symbol from the token's parent node, so it fits tokens whose parent is the
        /// declaring node itself.
        /// </summary>
        private void AddElement(SyntaxToken token)
        {
            AddElement(token, GetDeclarationInfoName(_semanticModel.GetDeclaredSymbol(token.Parent)));
        }

        private void AddHiddenElement(SyntaxToken token,
                                      string declarationInfoName,
                                      string parentDeclarationInfoName,
                                      string displayName, string semantic)
        {
            // GetLineSpan gives zero-based positions, and the builder converts them to one-based
            // ones.
            _builder.AddHiddenElement(
                token.SyntaxTree.GetLineSpan(token.Span),
                declarationInfoName,
                parentDeclarationInfoName,
                displayName,
                semantic
            );
        }

        private void AddElement(SyntaxToken token, string declarationInfoName)
        {
            _builder.AddElement(
                token.SyntaxTree.GetLineSpan(token.Span),
                declarationInfoName
            );
        }

        string GetEventAccessorDeclarationInfoName(ISymbol symbol, string prefix)
        {
            // The cast relies on the caller passing an event symbol, as VisitEventStatement does.
            var accessorSymbol = (IEventSymbol) symbol;
            var typeName = GetDeclarationInfoName(accessorSymbol.Type);
            return GetAccessorDeclarationInfoName(typeName, accessorSymbol, prefix);
        }

        string GetPropertyAccessorDeclarationInfoName(ISymbol symbol, string prefix)
        {
            var accessorSymbol = (IPropertySymbol) symbol;
            var typeName = GetDeclarationInfoName(accessorSymbol.Type);
            return GetAccessorDeclarationInfoName(typeName, accessorSymbol, prefix);
        }

        /// <summary>
        /// Builds "Container.prefix_Name(TypeName)", where the member's containing type supplies
        /// the Container part.
        /// </summary>
        string GetAccessorDeclarationInfoName(string typeName, ISymbol parentSymbol, string prefix)
        {
            var parentName = GetDeclarationInfoName(parentSymbol.ContainingType);
            return string.Format("{0}.{1}_{2}({3})", parentName, prefix, parentSymbol.Name, typeName);
        }

        /// <summary>
        /// Same shape as the overload above, but with no parentheses; it is used for the property
        /// getter.
        /// </summary>
        string GetAccessorDeclarationInfoName(ISymbol parentSymbol, string prefix)
        {
            var parentName = GetDeclarationInfoName(parentSymbol.ContainingType);
            return string.Format("{0}.{1}_{2}", parentName, prefix, parentSymbol.Name);
        }      
    }
}
