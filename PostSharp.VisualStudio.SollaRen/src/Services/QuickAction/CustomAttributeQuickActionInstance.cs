/*
 * Builds the code change for a quick action that adds a custom attribute to one declaration, with
 * the attribute's name, arguments and namespace all read from the parent action. GetTasksAsync
 * checks the context, builds an attribute description and waits for the language service. It then
 * asks the adapter for the context's language for a rewriter and wraps it in a progress task.
 * GetCodeRewritersAsync runs that same path and pulls the rewriters back out for preview, so both
 * the apply path and the preview path build the same edit.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [Immutable]
    public class CustomAttributeQuickActionInstance : QuickActionInstance, IPreviewableQuickActionInstance
    {
        public CustomAttributeQuickActionInstance( CustomAttributeQuickAction parent, QuickActionContext context )
            : base( parent, context )
        {
            this.Parent = parent;
        }

        protected override QuickActionInstanceState CreateState() => new CustomAttributeQuickActionInstanceState();

        /// <summary>
        /// Cast is valid because CreateState above always creates this subtype.
        /// </summary>
        protected new CustomAttributeQuickActionInstanceState State => (CustomAttributeQuickActionInstanceState) base.State;

        /// <summary>
        /// Resolved asynchronously, so AddAttribute awaits availability before reading Value.
        /// </summary>
        [Import] private AsyncRef<ILanguageService> LanguageService { get; set; }

        [field: Reference] private CustomAttributeQuickAction Parent { get; }

        public override async Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken )
        {
            // A project context is rejected before any work or service call happens.
            if (this.Context.ContextKind == QuickActionContextKind.Project)
            {
                throw new NotImplementedException();
            }

            // Filled by the AddAttribute local function; on success it holds exactly one task.
            List<IProgressTask> tasks = [];

            // For the moment, this quick action has just one possibility so we don't take `accept` into consideration.
            List<string> arguments = [];

            this.PopulateAttributeArguments(arguments);

            if (Context.ContextKind == QuickActionContextKind.Project)
            {
                throw new NotSupportedException( "Adding an attribute to the solution is no longer supported." );
            }

            // No named properties; positional arguments keep the parent's order, and the namespace
            // goes in as the only import.
            var requestedAttribute = new AttributeDescription(
                name: AttributeShortName,
                properties: [],
                arguments: arguments.ToImmutableList(),
                imports: GetImports().ToImmutableList() );

            // Only declaration contexts pass, and namespaces are excluded, so a type or member is
            // the only valid target.
            if (Context.ContextKind != QuickActionContextKind.Declaration || Context.CodeElement.Kind == CodeElementKind.Namespace)
            {
                throw new NotSupportedException( "Adding an attribute to the project or namespace is no longer supported." );
            }

            // The target is named by full name while the element itself travels with the spec.
            string target = Context.CodeElement.FullName;
            await AddAttribute( new AddCustomAttributeSpec( target, requestedAttribute, Context.CodeElement ), this.Context.Language );

            return tasks;

            // Captures tasks and cancellationToken from the enclosing method, so the rewriter
            // lands in the returned list.
            async ValueTask AddAttribute( AddCustomAttributeSpec spec, string language )
            {
                await LanguageService.WhenAvailableAsync( cancellationToken );

                var adapter = LanguageService.Value.GetLanguageAdapter( language );
                var rewriter = await adapter.GetRewriterAsync( spec, cancellationToken );

                // Wrapping is what lets GetCodeRewritersAsync recover the rewriter through
                // Enhancer.
                tasks.Add( new CodeTransformationProgressTask( rewriter ) );
            }
        }

        private string AttributeShortName => Parent.AttributeShortName;

        /// <summary>
        /// Exactly one import: the parent's attribute namespace.
        /// </summary>
        private IEnumerable<string> GetImports() => new SingleValueEnumerable<string>( Parent.AttributeNamespace );

        public override IWizardProcess GetUserInterface()
        {
            if (Context.ContextKind == QuickActionContextKind.Project)
            {
                throw new NotImplementedException();
            }

            return base.GetUserInterface();
        }

        /// <summary>
        /// Always true, so preview is offered for every context this instance accepts.
        /// </summary>
        public ValueTask<bool> IsPreviewSupportedAsync() => new( true );

        public async ValueTask<IReadOnlyList<ICodeEnhancer>> GetCodeRewritersAsync( CancellationToken cancellationToken )
        {
            var rewriters = new List<ICodeEnhancer>();

            // Each call rebuilds the tasks and so calls the language adapter again; other task
            // types are skipped.
            foreach (var task in await this.GetTasksAsync( true, cancellationToken ))
            {
                if (task is CodeTransformationProgressTask codeTransformationTask)
                {
                    rewriters.Add( codeTransformationTask.Enhancer );
                }
            }

            return rewriters;
        }

        /// <summary>
        /// Appends in the parent's order and never clears, so callers pass an empty collection.
        /// </summary>
        private void PopulateAttributeArguments( ICollection<string> arguments )
        {
            foreach (var attributeArgument in Parent.AttributeArguments)
            {
                arguments.Add( attributeArgument );
            }
        }
    }
}
