/*
 * Supplies the required-value contract action, whose instances word their caption and description
 * by whether the target code element is a string.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain.Contracts;

internal class RequiredQuickAction : ContractQuickAction
{
    /// <summary>
    /// The instance is built synchronously and wrapped in a completed ValueTask, and the
    /// cancellation token is not consulted.
    /// </summary>
    public override ValueTask<IQuickActionInstance> CreateInstanceAsync( QuickActionContext context, CancellationToken cancellationToken )
    {
        return ((IQuickActionInstance) new Instance( this, context )).ToValueTask();
    }

    /// <summary>
    /// Keeps the definition and context in the base instance, whose Context feeds the text below.
    /// </summary>
    private class Instance( CustomAttributeQuickAction definition, QuickActionContext context )
        : CustomAttributeQuickActionInstance( definition, context )
    {
        /// <summary>
        /// String targets get the stronger wording because whitespace is also rejected for them.
        /// </summary>
        public override string Caption => this.Context.CodeElement.IsString
            ? "Require a non-null and non-whitespace value"
            : "Require a non-null value";

        public override string Description => this.Context.CodeElement.IsString
            ? "Throws an exception if the value is null, empty, or whitespace."
            : "Throws an exception if the value is null.";
    }
}
