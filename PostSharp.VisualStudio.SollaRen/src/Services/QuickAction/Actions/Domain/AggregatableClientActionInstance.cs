/*
 * Extends the custom-attribute quick action with a per-field step that adds relationship
 * attributes to the fields of a type. GetUserInterface fills the shared State with the type's
 * reference-type fields and, when any exist, combines the base wizard with a member-selection
 * process over that State. GetTasksAsync then reads the same State and turns each enabled field
 * into a code transformation. Members must be populated through GetUserInterface before
 * GetTasksAsync, or no field tasks are produced.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using PostSharp.VisualStudio.SollaRen.Services.Language;
using PostSharp.VisualStudio.SollaRen.View.Model;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain
{
    [Immutable] // Because anything associated with IClientMethod and IClientType should be immutable.
    [SuppressMessage( "csharpsquid", "S2326:Unused type parameters should be removed", Justification = "Required" )]
    public class AggregatableClientActionInstance : CustomAttributeQuickActionInstance
    {
        public AggregatableClientActionInstance( CustomAttributeQuickAction parent, QuickActionContext context )
            : base( parent, context )
        {
        }

        /// <summary>
        /// Supplies the derived state type so that the cast in State succeeds.
        /// </summary>
        protected override QuickActionInstanceState CreateState()
        {
            return new AggregatableClientActionInstanceState();
        }

        /// <summary>
        /// Hides the base property with the concrete type, relying on CreateState having produced
        /// an AggregatableClientActionInstanceState.
        /// </summary>
        public new AggregatableClientActionInstanceState State => (AggregatableClientActionInstanceState) base.State;

        public override async Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken )
        {
            List<IProgressTask> tasks = new List<IProgressTask>();

            // Base tasks go first, so the attribute task from the parent action precedes all
            // per-field tasks in the list.
            tasks.AddRange( await base.GetTasksAsync( acceptCache, cancellationToken ) );

            foreach ( var field in this.State.Members )
            {
                if( !field.IsEnabled)
                {
                    continue;
                }

                ImmutableList<AttributePropertyDescription>? aspectAttributeProperties = null;
                string? attributeName;

                switch ( field.RelationshipKind )
                {
                    case FieldRelationshipKind.Child: 
                        attributeName = "Child";
                        break;

                    case FieldRelationshipKind.Parent:
                        attributeName = "Parent";
                        break;

                    // A collection of references still gets the Child attribute, plus the named
                    // argument ItemsRelationship = RelationshipKind.Reference.
                    case FieldRelationshipKind.ChildCollectionOfReferences: 
                        attributeName = "Child";
                        aspectAttributeProperties = ImmutableList.Create<AttributePropertyDescription>()
                            .Add( new AttributePropertyDescription( "ItemsRelationship", "RelationshipKind.Reference" ) );
                        break;

                    // Any other relationship kind adds no attribute, and the field is skipped.
                    default:
                        continue;
                }
                
                // One rewriter per enabled field, created one after another. The import of
                // PostSharp.Patterns.Model lets the short names Child and Parent resolve.
                var rewriter = await new AddCustomAttributeSpec(
                    field.MemberName,
                    new AttributeDescription(
                         attributeName,
                         properties: aspectAttributeProperties,
                        imports: ImmutableList.Create<string>( "PostSharp.Patterns.Model" )),
                    field.CodeElement ).CreateRewriterAsync( cancellationToken );

                tasks.Add( new CodeTransformationProgressTask( rewriter ) );
            }

            return tasks;
        }

        public sealed override IWizardProcess? GetUserInterface()
        {
            // Rebuilds the member list from the context's code element on every call, discarding
            // earlier choices.
            this.State.PopulateMembers( this.Context.CodeElement );


            var baseUserInterface = base.GetUserInterface();

            if ( this.State.Members.Count > 0)
            {
                var membersProcess = new AggregatableClientProcess( this.State );
                
                // With no base wizard only the member process is shown; otherwise both run as one
                // composite process.
                return baseUserInterface == null ? membersProcess : new CompositeProgressProcess( baseUserInterface, membersProcess );
            }
            else
            {
                // When the type has no reference-type fields, the base interface is returned
                // unchanged, which may be null.
                return baseUserInterface;
            }
        }
    }
}
