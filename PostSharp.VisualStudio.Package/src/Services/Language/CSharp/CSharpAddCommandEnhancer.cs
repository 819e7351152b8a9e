/*
 * Turns a C# method into a XAML command by rewriting the class that declares it. A `Command`
 * property of type `ICommand` is inserted right after the method. A `bool` CanExecute property may
 * follow it, and the class may also gain a `NotifyPropertyChanged` attribute. The enhancer passes
 * the selected method's syntax node and symbol to a nested rewriter. The rewriter builds the new
 * properties and splices them into the class's member list in `VisitClassDeclaration`. The
 * namespaces the enhancer requests depend on whether the attribute will be added.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp
{
    [Immutable]
    internal class CSharpAddCommandEnhancer : CSharpSyntaxRewriterEnhancer<AddCommandSpec>
    {
        /// <summary>
        /// Passed to every `Formatter.Format` call, both on the generated properties and on the
        /// class after the attribute is added.
        /// </summary>
        private readonly Workspace _workspace;

        public CSharpAddCommandEnhancer( AddCommandSpec specification, Workspace workspace ) : base( specification )
        {
            this._workspace = workspace;
        }

        public override string Title { get; } = "Make a XAML command";

        protected override CSharpSyntaxRewriter GetRewriter(SyntaxNode syntaxNode,
            System.Threading.CancellationToken cancellationToken)
        {
            // Both casts assume the code element is a method and the node is its method
            // declaration; any other kind throws `InvalidCastException`.
            var methodSymbol = (IMethodSymbol)CodeElement.Symbol;
            var methodSyntax = (MethodDeclarationSyntax)syntaxNode;
            var rewriter = new CSharpAddCommandRewriter(this, methodSyntax, methodSymbol, cancellationToken);

            return rewriter;
        }

        /// <summary>
        /// True only when both flags are set, so the aspect is never added unless the CanExecute
        /// property is also being generated.
        /// </summary>
        private bool MustAddNotifyPropertyChanged()
        {
            return Specification is { AddCanExecuteProperty: true, AddNotifyPropertyChangedAspect: true };
        }

        /// <summary>
        /// `PostSharp.Patterns.Model` is requested only in the case where the
        /// `NotifyPropertyChanged` attribute is added.
        /// </summary>
        protected override IReadOnlyList<string> RequiredNamespaces => MustAddNotifyPropertyChanged()
            ? new ReadOnlyList<string>(new[] { @"PostSharp.Patterns.Model", @"PostSharp.Patterns.Xaml", @"System.Windows.Input" })
            : new ReadOnlyList<string>(new[] { @"PostSharp.Patterns.Xaml", @"System.Windows.Input" });

        [Immutable]
        private class CSharpAddCommandRewriter : CSharpSyntaxRewriter
        {
            private readonly CSharpAddCommandEnhancer _parent;
            private readonly MethodDeclarationSyntax _methodSyntax;
            private readonly string _commandName;
            private readonly bool _useExecuteNoun;

            private readonly System.Threading.CancellationToken _cancellationToken;

            public CSharpAddCommandRewriter(CSharpAddCommandEnhancer parent, MethodDeclarationSyntax methodSyntax,
                IMethodSymbol methodSymbol, System.Threading.CancellationToken cancellationToken)
            {
                _parent = parent;
                _methodSyntax = methodSyntax;
                // The prefix check is case-sensitive. For example, `ExecuteSave` gives the command
                // name `Save` with the flag set, while `Refresh` keeps the name `Refresh` with the
                // flag clear. A method named exactly `Execute` gives an empty name.
                _useExecuteNoun = methodSymbol.Name.StartsWith("Execute");
                _commandName = _useExecuteNoun ? methodSymbol.Name.Substring("Execute".Length) : methodSymbol.Name;
                _cancellationToken = cancellationToken;
            }

            public override SyntaxNode VisitClassDeclaration(ClassDeclarationSyntax node)
            {
                // Children are visited first, so nested classes are handled before their
                // container. The result is null only if the base visit returned something other
                // than a class declaration.
                var nodeOut = base.VisitClassDeclaration(node) as ClassDeclarationSyntax;
                if (nodeOut != null)
                {
                    var memberList = nodeOut.Members;

                    // Include events and delegates in the member ordering
                    var methodSyntaxIndex = nodeOut.Members.IndexOf(_methodSyntax);

                    // `IndexOf` matches by node identity, so only the class that directly contains
                    // the selected method is changed; every other class is returned as visited.
                    if (methodSyntaxIndex >= 0)
                    {
                        /*
                            * Requests to add new syntax members (properties) must be serial, since nested AddMember calls
                            * require the insert index that reflects contiguous insertions, not index of a replaced node.
                            */
                        var addMemberIndex = methodSyntaxIndex + 1;

                        void AddMember(MemberDeclarationSyntax member)
                        {
                            // Elastic trivia lets later formatting adjust the line break instead
                            // of treating it as fixed.
                            member = member.WithTrailingTrivia(SyntaxFactory.ElasticEndOfLine(Environment.NewLine));
                            // Example: with the method at index 2 of 5 members, the Command
                            // property goes to 3 and CanExecute to 4. If the method is the last
                            // member, the index equals `Count` and `Add` appends instead.
                            memberList = addMemberIndex < memberList.Count
                                ? memberList.Insert(addMemberIndex, member)
                                : memberList.Add(member);
                            addMemberIndex++;
                        }

                        // The final piece of the method's leading trivia, normally its
                        // indentation. It is the default trivia when the method has no leading
                        // trivia.
                        var leadingTriviaWithoutEol = _methodSyntax.GetLeadingTrivia().LastOrDefault();


                        // Create a Command property
                        AddMember(CreateCommandProperty(leadingTriviaWithoutEol));

                        // Create a CanExecute property
                        if (_parent.Specification.AddCanExecuteProperty)
                        {
                            AddMember(CreateCanExecuteProperty(leadingTriviaWithoutEol));

                            // Add NotifyPropertyChanged attribute if needed
                            if (_parent.MustAddNotifyPropertyChanged())
                            {
                                // The attribute and the formatting are applied to the class node.
                                // At `WithMembers`, its members are then replaced wholesale by the
                                // list built above from the earlier node.
                                nodeOut = (ClassDeclarationSyntax)CSharpAttributeHelper.AddAttribute(nodeOut,
                                    new AttributeDescription(@"NotifyPropertyChanged"));
                                nodeOut = (ClassDeclarationSyntax)Formatter.Format(nodeOut, _parent._workspace, cancellationToken: _cancellationToken);
                            }
                        }

                        // Replace class declaration
                        nodeOut = nodeOut.WithMembers(memberList);
                    }
                }

                // The result is either the class with the new members or the visited class
                // unchanged.
                return nodeOut;
            }

            /// <summary>
            /// Builds `[Command] public ICommand &lt;Name&gt;Command { get; private set; }` with
            /// the same layout as the method it follows.
            /// </summary>
            private PropertyDeclarationSyntax CreateCommandProperty(SyntaxTrivia leadingTriviaWithoutEol)
            {
                // Create Command property
                var commandAttribute =
                    SyntaxFactory.Attribute(SyntaxFactory.ParseName(@"Command"));
                var propertyAttributeList =
                    SyntaxFactory.AttributeList()
                        .AddAttributes(commandAttribute);
                var modifiers = SyntaxFactory.TokenList(SyntaxFactory.Token(SyntaxKind.PublicKeyword));
                var type = SyntaxFactory.ParseTypeName(@"ICommand");

                var propertyAccessor = SyntaxFactory.AccessorDeclaration(SyntaxKind.GetAccessorDeclaration)
                    .WithSemicolonToken(SyntaxFactory.Token(SyntaxKind.SemicolonToken));

                AccessorListSyntax accessorList = SyntaxFactory.AccessorList(SyntaxFactory.List(new[]
                {
                    propertyAccessor,
                    SyntaxFactory.AccessorDeclaration(SyntaxKind.SetAccessorDeclaration,
                        default,
                        SyntaxFactory.TokenList(SyntaxFactory.Token(SyntaxKind.PrivateKeyword)),
                        (BlockSyntax)null,
                        (ArrowExpressionClauseSyntax)null)
                        .WithSemicolonToken(SyntaxFactory.Token(SyntaxKind.SemicolonToken))
                }));
                var command = SyntaxFactory.PropertyDeclaration(SyntaxFactory.List(new[] { propertyAttributeList }),
                        modifiers, type, default, SyntaxFactory.Identifier($"{_commandName}Command"), accessorList)
                    .WithAdditionalAnnotations(Formatter.Annotation);

                // Formatting happens before the trivia below is set, so the formatter does not
                // reflow the copied trivia.
                command = (PropertyDeclarationSyntax)Formatter.Format(command, _parent._workspace, cancellationToken: _cancellationToken);

                // Add trivia
                command = command
                    .WithLeadingTrivia(_methodSyntax.GetLeadingTrivia());


                // The property's first token is the attribute's bracket, which receives the
                // method's full leading trivia. `Modifiers[0]` is always the single `public` token
                // created above; setting its trivia indents it the same way as the method.
                var commandTriviaWithoutLeadingEol = command.WithModifiers(command.Modifiers.Replace(command.Modifiers[0],
                    command.Modifiers[0].WithLeadingTrivia(leadingTriviaWithoutEol)));
                
                return commandTriviaWithoutLeadingEol;
            }

            /// <summary>
            /// Builds an expression-bodied property that returns true, for example `CanExecuteSave`
            /// from `ExecuteSave` or `CanRefresh` from `Refresh`.
            /// </summary>
            private PropertyDeclarationSyntax CreateCanExecuteProperty(SyntaxTrivia leadingTriviaWithoutEol)
            {
                // Create CanExecute property
                var modifiers = SyntaxFactory.TokenList(SyntaxFactory.Token(SyntaxKind.PublicKeyword));
                // Unlike the Command property, this one has no attribute list or accessor list; it
                // has only an arrow body and a semicolon.
                var type = SyntaxFactory.ParseTypeName(@"bool");
                var canExecute = SyntaxFactory.PropertyDeclaration(
                        default,
                        modifiers,
                        type,
                        default,
                        SyntaxFactory.Identifier((_useExecuteNoun ? "CanExecute" : "Can") + _commandName),
                        default,
                        SyntaxFactory.ArrowExpressionClause(SyntaxFactory.LiteralExpression(SyntaxKind.TrueLiteralExpression)),
                        default,
                        SyntaxFactory.Token(SyntaxKind.SemicolonToken)).WithAdditionalAnnotations(Formatter.Annotation);

                // Formatted on its own, detached from the class, so the indentation is fixed up by
                // the trivia calls that follow.
                canExecute = (PropertyDeclarationSyntax)Formatter.Format(canExecute, _parent._workspace, cancellationToken: _cancellationToken);

                // With no attribute list, the property's leading trivia belongs to the `public`
                // token, so this call and the next one set the same indentation. Unlike the
                // Command property, the method's doc comments are not copied.
                canExecute = canExecute.WithLeadingTrivia(leadingTriviaWithoutEol);

                var canExecuteTriviaWithoutLeadingEol = canExecute.WithModifiers(canExecute.Modifiers.Replace(
                    canExecute.Modifiers[0], canExecute.Modifiers[0].WithLeadingTrivia(leadingTriviaWithoutEol)));

                // Important: do not add EndOfLine trivia to the end: this interferes with the white space between this node and the
                // Command property node

                return canExecuteTriviaWithoutLeadingEol;
            }
        }
    }
}
