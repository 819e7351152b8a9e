/*
 * Builds the Aspect Explorer's tree of view-model nodes from declarations and the effects that
 * aspects have on them. The constructor turns a CodeGrouping into three grouping flags and a
 * CodeSortOrder into the comparer that every created node receives. Both populate methods start
 * from a fresh root and route each declaration through GetOrCreateNodeAsync, which walks or
 * creates the optional project, namespace and type levels, then the member and parameter levels.
 * Nodes are looked up by name in their parent's Children, so declarations that share a path end up
 * under the same nodes. After building, LoadState copies expansion and selection from the previous
 * tree, and AutoExpand then opens as many top levels as fit within maxNodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Imaging.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.View;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    /// <summary>
    /// All fields are assigned only in the constructor, so another grouping or sort order needs a
    /// new builder.
    /// </summary>
    [Immutable]
    internal class CodeTreeViewModelBuilder
    {
        /// <summary>
        /// When set, types, members and parameters are placed under a namespace pseudo-node named
        /// after the containing type's namespace.
        /// </summary>
        private readonly bool _groupByNamespace;
        /// <summary>
        /// When set, every declaration is placed under a node for its project, or for its assembly
        /// when no project is found.
        /// </summary>
        private readonly bool _groupByProject;
        /// <summary>
        /// When set, members and parameters get a node for their declaring type; type declarations
        /// get a type node either way.
        /// </summary>
        private readonly bool _groupByType;
        /// <summary>
        /// Passed to every node this builder creates, including the root, so all levels of one tree
        /// sort their children the same way.
        /// </summary>
        [Reference]
        private readonly IComparer<CodeTreeNodeViewModel> _childrenSorter;
        [Reference]
        private readonly ISolutionInfo _solution;
        [Reference]
        private readonly ILanguageService _languageService;

        /// <summary>
        /// Each grouping case assigns all three flags; for example, ProjectNamespaceAndType nests
        /// project, then namespace, then type, then member.
        /// </summary>
        public CodeTreeViewModelBuilder( ISolutionInfo solution, ILanguageService languageService, CodeGrouping grouping, CodeSortOrder sortOrder )
        {
            this._solution = solution;
            this._languageService = languageService;

            switch ( grouping )
            {
                case CodeGrouping.Namespace:
                    this._groupByNamespace = true;
                    this._groupByProject = false;
                    this._groupByType = false;

                    break;

                case CodeGrouping.NamespaceAndType:
                    this._groupByNamespace = true;
                    this._groupByProject = false;
                    this._groupByType = true;

                    break;

                case CodeGrouping.ProjectAndNamespace:
                    this._groupByNamespace = true;
                    this._groupByProject = true;
                    this._groupByType = false;

                    break;

                case CodeGrouping.ProjectNamespaceAndType:
                    this._groupByNamespace = true;
                    this._groupByProject = true;
                    this._groupByType = true;

                    break;

                case CodeGrouping.ProjectAndType:
                    this._groupByNamespace = false;
                    this._groupByProject = true;
                    this._groupByType = true;

                    break;

                case CodeGrouping.Type:
                    this._groupByNamespace = false;
                    this._groupByProject = false;
                    this._groupByType = true;

                    break;

                // These groupings turn off all three levels, so types hang directly from the root
                // or project level and members sit under their type node only when the member is
                // the declaration itself.
                case CodeGrouping.None:
                case CodeGrouping.Flat:
                case CodeGrouping.Source:
                case CodeGrouping.Target:
                case CodeGrouping.SourceThenTarget:
                case CodeGrouping.TargetThenSource:
                    this._groupByNamespace = false;
                    this._groupByProject = false;
                    this._groupByType = false;

                    break;

                case CodeGrouping.Project:
                case CodeGrouping.DeclarationKindProject:
                    this._groupByNamespace = false;
                    this._groupByProject = true;
                    this._groupByType = false;

                    break;

                // Any CodeGrouping value not listed above throws rather than leaving the flags at
                // their defaults.
                default:
                    throw new VsxAssertionFailedException( "Invalid grouping value." );
            }

            switch ( sortOrder )
            {
                case CodeSortOrder.ByObjectType:
                    this._childrenSorter = CodeTreeNodeComparer.ByObjectTypeComparer;

                    break;

                case CodeSortOrder.ByObjectAccess:
                    this._childrenSorter = CodeTreeNodeComparer.ByObjectAccessComparer;

                    break;

                // Every sort order other than the two named ones falls back to alphabetical
                // ordering.
                default:
                    this._childrenSorter = CodeTreeNodeComparer.AlphabeticalComparer;

                    break;
            }
        }

        /// <summary>
        /// Builds a tree holding one node per aspect class, with no effects attached, then restores
        /// the previous state and auto-expands.
        /// </summary>
        public async ValueTask<(CodeTreeNodeViewModel AspectRootNode, CodeTreeNodeViewModel? selectedNode)> PopulateAspectsClassesAsync(
              IEnumerable<DeclarationInfo> aspectClasses, CodeTreeNodeViewModel? restoreState, int maxNodes )
        {
            // The root has no icon, name or full path and uses kind Root; it is only a container
            // for the top-level nodes.
            var rootNode = new CodeTreeNodeViewModel( default, null, null!, _childrenSorter, DeclarationKind.Root, null );

            foreach (var aspect in aspectClasses)
            {
                await this.GetOrCreateNodeAsync( rootNode, aspect );
            }

            CodeTreeNodeViewModel? newSelectedNode = null;
            // Runs before AutoExpand, which only ever sets IsExpanded to true, so restored
            // expansions survive and auto-expansion only adds to them.
            this.LoadState( restoreState, rootNode, ref newSelectedNode );

            this.AutoExpand( rootNode, maxNodes );

            return (rootNode, newSelectedNode);
        }
        /// <summary>
        /// Builds a tree of every declaration touched by the given aspect classes: where each
        /// aspect instance is defined, its targets, the targets of their transformations, and the
        /// declarations changed by transformation commands.
        /// </summary>
        public async Task<(CodeTreeNodeViewModel AspectRootNode, CodeTreeNodeViewModel? selectedNode)> PopulateAffectedDeclarationsAsync(
              IEnumerable<DeclarationInfo> aspectClasses, CodeTreeNodeViewModel? restoreState, int maxNodes, CancellationToken cancellationToken )
        {
            var rootNode = new CodeTreeNodeViewModel( default, null, null!, _childrenSorter, DeclarationKind.Root, null );

            // Only type declarations can be aspect classes here; any other kind of declaration in
            // the input is skipped.
            foreach ( var aspectClass in aspectClasses.OfType<TypeDeclarationInfo>().ToList() )
            {
                // All aspect databases of the solution are queried concurrently and their instance
                // lists are flattened into one sequence.
                var instances = (await Task.WhenAll( _solution.AspectDatabases.Select( p => p.GetAspectInstancesAsync( aspectClass, cancellationToken ) ) ))
                                .SelectMany( x => x );

                foreach ( var instance in instances )
                {
                    // DefinedOn is only a code location; when it is not a DeclarationInfo, the
                    // overload returns null, so no effect is added.
                    var instanceNode = await GetOrCreateNodeAsync( rootNode, instance.DefinedOn );
                    instanceNode?.AddEffect( instance );

                    foreach ( var target in instance.Targets )
                    {
                        // When the target is the declaration that defines the instance, the
                        // existing node is reused instead of being looked up again.
                        var targetNode = !target.TargetDeclaration.Equals( instance.DefinedOn )
                            ? await this.GetOrCreateNodeAsync( rootNode, target.TargetDeclaration )
                            : instanceNode;

                        targetNode?.AddEffect( target );

                        foreach ( var transformation in target.Transformations )
                        {
                            // The same reuse applies when a transformation targets the declaration
                            // of its own target.
                            var transformationNode = !transformation.TargetDeclaration.Equals( target.TargetDeclaration )
                                ? await this.GetOrCreateNodeAsync( rootNode, transformation.TargetDeclaration )
                                : targetNode;

                            // A transformation that refers to a different aspect class is shown as
                            // a text effect naming that aspect instead of as the transformation
                            // itself.
                            if ( transformation is IAspectReference reference && !aspectClass.Equals( reference.AdviceDeclaration ) )
                            {
                                transformationNode?.AddEffect( $"Provides the {reference.AdviceDeclaration} aspect." );
                            }
                            else
                            {
                                transformationNode?.AddEffect( transformation );
                            }

                            var command = transformation.Command;

                            if ( command != null )
                            {
                                // A command's node is located by the declaration it transforms,
                                // which can sit anywhere in the tree.
                                var commandNode = await this.GetOrCreateNodeAsync( rootNode, command.TransformedDeclaration );
                                commandNode.AddEffect( command );
                            }
                        }
                    }
                }
            }

            CodeTreeNodeViewModel? newSelectedNode = null;
            this.LoadState( restoreState, rootNode, ref newSelectedNode );

            this.AutoExpand( rootNode, maxNodes );

            return (rootNode, newSelectedNode);
        }
        /// <summary>
        /// Counts nodes per depth below the root, picks the deepest depth whose cumulative count
        /// stays within maxNodes, and expands every node above it. Example: 3 nodes at depth 0, 10
        /// at depth 1 and 40 at depth 2 with maxNodes 20 give totals 3, 13 and 53, so expandLevel
        /// becomes 1 and the 13 nodes of depths 0 and 1 are shown.
        /// </summary>
        private void AutoExpand( CodeTreeNodeViewModel rootNode, int maxNodes )
        {
            int expandLevel;
            // Index 0 holds the number of the root's children; only six depths are counted.
            var nodeNumber = new int[6];

            void CountNodes( ICollection<CodeTreeNodeViewModel> nodes, int level )
            {
                nodeNumber[level] += nodes.Count;
                // Recursion stops at depth 5 so the count never indexes past the array.
                if ( level < 5 )
                {
                    foreach ( var node in nodes )
                    {
                        CountNodes( node.Children, level + 1 );
                    }
                }
            }

            void ExpandNodes( CodeTreeNodeViewModel parentNode, int level )
            {
                parentNode.IsExpanded = true;
                // A node at depth level is expanded only while level is below expandLevel; the
                // root enters at -1, so it is always expanded.
                if ( level + 1 < expandLevel )
                {
                    foreach ( var node in parentNode.Children )
                    {
                        ExpandNodes( node, level + 1 );
                    }
                }
            }

            // Find how many levels we can expand without crossing the maxNodes limit.
            CountNodes( rootNode.Children, 0 );
            var nodeTotal = 0;
            // Stays at -1 when the root's children alone exceed maxNodes; then only the root
            // itself is expanded.
            expandLevel = -1;
            for ( var i = 0; i <= 5; i++ )
            {
                nodeTotal += nodeNumber[i];
                if ( nodeTotal > maxNodes )
                {
                    break;
                }

                expandLevel = i;
            }

            // Expand.
            ExpandNodes( rootNode, -1 );
        }
        /// <summary>
        /// Accepts any code location but builds a node only for declarations; every other kind of
        /// location yields null.
        /// </summary>
        async ValueTask<CodeTreeNodeViewModel> GetOrCreateNodeAsync( CodeTreeNodeViewModel rootNode, ICodeLocation location )
        {
            return location is DeclarationInfo declarationInfo ? await this.GetOrCreateNodeAsync( rootNode, declarationInfo ) : null;
        }

        /// <summary>
        /// Descends from the root through the optional project level, then through namespace, type,
        /// member and parameter levels, returning as soon as the node for the declaration itself is
        /// reached.
        /// </summary>
        private async ValueTask<CodeTreeNodeViewModel> GetOrCreateNodeAsync( CodeTreeNodeViewModel rootNode, DeclarationInfo declaration )
        {
            // Uses the declaration's own language adapter, falling back to the default adapter; it
            // throws only when neither is available.
            var languageAdapter = this.GetLanguageAdapter( declaration ) ?? throw new InvalidOperationException( "languageAdapter not set." );

            CodeTreeNodeViewModel currentParentTreeNode = rootNode;

            // Assembly declarations always go through this branch, even without project grouping,
            // because their node is the project or assembly node itself.
            if ( this._groupByProject || declaration is AssemblyDeclarationInfo )
            {
                // Also find the corresponding project. If it exists, group by the project. Otherwise, group by the declaring assembly.
                var projectInfo = declaration.Assembly.ProjectId.IsNull
                    ? null
                    : this._solution.GetProjectTarget( declaration.Assembly.ProjectId )?.Project;

                // Note: for the core language adapter, there might be projects with unknown languages. We need to report
                // assemblies defined in these languages using the default language adapter.

                string nodeName;
                ImageMoniker imageMoniker;

                if ( projectInfo != null )
                {
                    // We have a project, so we can use the project name and icon.
                    nodeName = projectInfo.Name;
                    // The project's adapter replaces the declaration's adapter, so type names
                    // further down are also formatted in the project's language.
                    languageAdapter = this._languageService.GetLanguageAdapter( projectInfo ) ?? this._languageService.DefaultLanguageAdapter;

                    // The language names are compared exactly; any other language gets the generic
                    // project icon.
                    switch ( languageAdapter.LanguageName )
                    {
                        case "Visual Basic":
                            imageMoniker = ImageMonikers.VbProject;

                            break;

                        case "C#":
                            imageMoniker = ImageMonikers.CsProject;

                            break;

                        default:
                            imageMoniker = ImageMonikers.OtherProject;

                            break;
                    }
                }
                else
                {
                    // We do not have a project (possibly unknown language), so display the assembly name.
                    nodeName = declaration.Assembly.FullName;

                    // Without a project, the default adapter is used for the rest of the path and
                    // for the generic icon.
                    languageAdapter = this._languageService.DefaultLanguageAdapter;
                    imageMoniker = ImageMonikers.OtherProject;
                }

                // The project or assembly node is keyed by its display name and is not linked to a
                // declaration.
                currentParentTreeNode = this.GetOrCreateNode(
                    currentParentTreeNode,
                    nodeName,
                    () => new CodeTreeNodeViewModel(
                        imageMoniker,
                        null,
                        nodeName,
                        this._childrenSorter,
                        DeclarationKind.Assembly,
                        $"<{nodeName}>" ),
                    null );

                if ( declaration is AssemblyDeclarationInfo )
                {
                    return currentParentTreeNode;
                }
            }

            // A namespace declaration gets its own node directly under the current parent, keyed
            // by its full name.
            if ( declaration is NamespaceDeclarationInfo @namespace )
            {
                return this.GetOrCreateNode(
                    currentParentTreeNode,
                    @namespace.Name,
                    () => new CodeTreeNodeViewModel(
                        ImageMonikers.Namespace,
                        null,
                        @namespace.Name,
                        _childrenSorter,
                        DeclarationKind.Namespace,
                        null ),
                    @namespace );
            }
            else
            {
                // declaredType is set only when the declaration is itself a type, while type is
                // also filled with the declaring type of a member or parameter.
                var declaredType = declaration as TypeDeclarationInfo;
                var type = declaredType;
                var member = declaration as MemberDeclarationInfo;
                var declaringMember = member;
                var parameter = declaration as ParameterDeclarationInfo;

                if ( type == null )
                {
                    if ( declaringMember == null && parameter != null )
                    {
                        // A parameter's parent is cast to a member, so a parameter whose parent is
                        // not a member throws here.
                        declaringMember = (MemberDeclarationInfo) parameter.Parent!;
                    }

                    if ( declaringMember != null )
                    {
                        type = declaringMember.DeclaringType;
                    }
                }

                // The namespace level is a pseudo-node: it carries no declaration, and types
                // without a namespace share a node labelled "<Global Namespace>".
                if ( this._groupByNamespace && type != null )
                {
                    currentParentTreeNode = this.AddPseudoNode(
                        currentParentTreeNode,
                        ImageMonikers.Namespace,
                        type.Namespace ?? "<Global Namespace>",
                        DeclarationKind.Namespace );
                }

                // Type declarations always get a type node; members and parameters get one only
                // when grouping by type.
                if ( declaredType != null || (type != null && this._groupByType) )
                {
                    var typeClassViewName = languageAdapter.GetClassViewName( type, ClassViewNameOptions.None );
                    // The type's class-view name is shortened by the name of the closest ancestor
                    // that prefixes it, so a nested type under its namespace shows only its own
                    // name.
                    var typeShortName = GetRelativeName( typeClassViewName, currentParentTreeNode );

                    currentParentTreeNode = this.GetOrCreateNode(
                        currentParentTreeNode,
                        typeShortName,
                        () => new CodeTreeNodeViewModel(
                            ImageMonikers.Class,
                            typeClassViewName,
                            typeShortName,
                            this._childrenSorter,
                            DeclarationKind.Type,
                            null ),
                        type );

                    if ( declaredType != null )
                    {
                        return currentParentTreeNode;
                    }
                }

                if ( declaringMember != null )
                {
                    // Accessors recurse so that they sit under their property or event node.
                    currentParentTreeNode = await this.GetMemberNodeAsync( currentParentTreeNode, declaringMember );

                    if ( member != null )
                    {
                        return currentParentTreeNode;
                    }
                }

                // A parameter is nested under its member node, or directly under the type or
                // namespace level when it has none.
                if ( parameter != null )
                {
                    return this.GetOrCreateNode(
                        currentParentTreeNode,
                        parameter.ParameterName,
                        () => new CodeTreeNodeViewModel(
                            ImageMonikers.Parameter,
                            null,
                            parameter.ParameterName,
                            this._childrenSorter,
                            DeclarationKind.Parameter,
                            null ),
                        parameter );
                }
            }

            // We should have returned earlier.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Returns the node for a member under the given parent; an accessor first gets or creates
        /// the node of its owning member and is placed beneath it.
        /// </summary>
        private async ValueTask<CodeTreeNodeViewModel> GetMemberNodeAsync( CodeTreeNodeViewModel parentTreeNode, MemberDeclarationInfo member )
        {
            var languageAdapter = this.GetLanguageAdapter( member );

            if ( member.Kind == DeclarationKind.Accessor )
            {
                // We must first create (or retrieve) the node for the property or event.
                var declaringMember = ((AccessorDeclarationInfo) member).ParentMember;
                parentTreeNode = await this.GetMemberNodeAsync( parentTreeNode, declaringMember );
            }

            var classViewName = languageAdapter.GetClassViewName( member, ClassViewNameOptions.None );
            // Relative to the parent chain, so members under a type node show names without the
            // type prefix.
            var memberName = GetRelativeName( classViewName, parentTreeNode );

            return this.GetOrCreateNode(
                parentTreeNode,
                memberName,
                () => new CodeTreeNodeViewModel(
                    ImageMonikers.SelectIcon( languageAdapter.GetDisplayDeclarationKind( member ) ),
                    classViewName,
                    memberName,
                    _childrenSorter,
                    member.Kind,
                    null ),
                member );
        }

        /// <summary>
        /// Falls back to the default adapter when the language service has none for the
        /// declaration.
        /// </summary>
        private LanguageAdapter GetLanguageAdapter( DeclarationInfo declaration )
        {
            return this._languageService.GetLanguageAdapter( declaration ) ?? this._languageService.DefaultLanguageAdapter;
        }

        /// <summary>
        /// Walks up the ancestors and strips the first full path that prefixes the name, followed
        /// by a dot. Example: for name "Ns.Outer.Inner" and a parent path "Ns.Outer", the result is
        /// "Inner"; when no ancestor matches, the name is returned unchanged.
        /// </summary>
        private static string GetRelativeName( string name, CodeTreeNodeViewModel parent )
        {
            while ( parent?.FullPath != null )
            {
                var parentPrefix = parent.FullPath + ".";

                // Handle the case where the parent has a prefix (e.g., "Namespace > Type").
                var greaterThanIndex = parent.FullPath.LastIndexOf( '>' );

                if ( greaterThanIndex >= 0 )
                {
                    // For a path like "Lib > Ns.Type", only the text after "> " is kept, so the
                    // prefix tested becomes "Ns.Type.".
                    parentPrefix = parentPrefix.Substring( greaterThanIndex + 2 );
                }

                if ( name.StartsWith( parentPrefix, StringComparison.Ordinal ) )
                {
                    return name.Substring( parentPrefix.Length );
                }

                parent = parent.Parent;
            }

            return name;
        }

        /// <summary>
        /// Like GetOrCreateNode, but the node is created directly and never linked to a
        /// declaration, for grouping levels such as namespaces.
        /// </summary>
        private CodeTreeNodeViewModel AddPseudoNode( CodeTreeNodeViewModel parent, ImageMoniker icon, string name, DeclarationKind kind )
        {
            if ( parent.Children.TryGetValue( name, out var currentNode ) )
            {
                return currentNode;
            }

            currentNode = new CodeTreeNodeViewModel( icon, null, name, _childrenSorter, kind, null );

            parent.Children.Add( currentNode );

            return currentNode;
        }

        /// <summary>
        /// Finds a child by name or creates it through the callback, which runs only when the name
        /// is missing; a declaration passed in is added to the node's Declarations on each call, so
        /// one node can collect several declarations.
        /// </summary>
        private CodeTreeNodeViewModel GetOrCreateNode( CodeTreeNodeViewModel parent, string name, CreateTreeNodeCallback createTreeNodeCallback, DeclarationInfo? declaration )
        {
            if ( !parent.Children.TryGetValue( name, out var currentNode ) )
            {
                currentNode = createTreeNodeCallback();

                parent.Children.Add( currentNode );
            }

            // Link the tree node and the declaration.
            if ( declaration != null )
            {
                currentNode.Declarations.Add( declaration );
            }

            return currentNode;
        }

        /// <summary>
        /// Matches old and new nodes by ShortName, level by level, and copies IsExpanded and
        /// IsSelected; only children that were selected or expanded are visited, and the last
        /// selected node found is reported through newSelectedNode.
        /// </summary>
        private void LoadState( CodeTreeNodeViewModel? oldParentState, CodeTreeNodeViewModel newParentNode, ref CodeTreeNodeViewModel? newSelectedNode )
        {
            // If oldParentState is null, this means that this is the first time we populate the parent,
            // so there is nothing to load.
            if ( oldParentState == null )
            {
                return;
            }

            // If we come here, it means that this tree was populated before. Now we copy its IsExpanded and
            // IsSelected properties to the new tree.
            foreach ( var oldChildState in oldParentState.Children )
            {
                if ( oldChildState.IsSelected || oldChildState.IsExpanded )
                {
                    // Old nodes with no counterpart in the new tree are dropped together with
                    // their subtree.
                    if ( newParentNode.Children.TryGetValue( oldChildState.ShortName, out var newChildNode ) )
                    {
                        newChildNode.IsExpanded = oldChildState.IsExpanded;
                        newChildNode.IsSelected = oldChildState.IsSelected;

                        // If the node is expanded, call SortedChildren to lazily create and sort the children.
                        if ( newChildNode.IsExpanded )
                        {
                            _ = newChildNode.SortedChildren;
                        }

                        if ( oldChildState.IsSelected )
                        {
                            newSelectedNode = newChildNode;
                        }

                        // Descends so that nested expansions and a deeper selection are restored
                        // too.
                        if ( oldChildState.Children != null )
                        {
                            this.LoadState( oldChildState, newChildNode, ref newSelectedNode );
                        }
                    }
                }
            }
        }
    }
}
