using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SollaRen.Services.Language;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain
{
    [Immutable] // Because anything associated with IClientMethod and IClientType should be immutable.
    internal abstract class MemberRelationshipAction : CustomAttributeQuickAction
    {
        /// <param name="relationship">Child, Parent or Reference: the attribute of the model library that the action adds.</param>
        protected MemberRelationshipAction( string relationship, string caption )
            : base( caption, $"PostSharp.Patterns.Model.{relationship}Attribute" )
        {
        }
    }
}
