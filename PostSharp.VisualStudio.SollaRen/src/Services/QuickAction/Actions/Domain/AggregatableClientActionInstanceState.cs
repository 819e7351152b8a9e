/*
 * Holds the field view models that the aggregatable-client action shows and later turns into
 * attributes. PopulateMembers builds one view model per reference-type field of the given element.
 * Collection fields come first, then all other fields, and each group keeps the order in which the
 * fields were enumerated.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.SollaRen.View.Model;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain
{
    [ReaderWriterSynchronized]
    [SuppressMessage( "csharpsquid", "S2326:Unused type parameters should be removed", Justification = "Required" )]
    public class AggregatableClientActionInstanceState : CustomAttributeQuickActionInstanceState
    {
        public void PopulateMembers( ICodeElement type )
        {
            // Clearing first keeps repeated calls from duplicating fields.
            this.Members.Clear();
            var otherMembers = new List<AggregatableFieldViewModel>();
            var collectionMembers = new List<AggregatableFieldViewModel>();

            foreach ( var field in type.GetReferenceTypeFields() )
            {
                var NewField = new AggregatableFieldViewModel( field );

                if ( NewField.IsCollection )
                {
                    collectionMembers.Add( NewField );
                }
                else
                {
                    otherMembers.Add( NewField );
                }
            }
            // For example, fields a (single), b (collection) and c (single) are listed as b, a, c.
            this.Members.AddRange( collectionMembers );
            this.Members.AddRange( otherMembers );
        }

        [Child]
        public AdvisableCollection<AggregatableFieldViewModel> Members { get; private set; } = new();
    }
}
