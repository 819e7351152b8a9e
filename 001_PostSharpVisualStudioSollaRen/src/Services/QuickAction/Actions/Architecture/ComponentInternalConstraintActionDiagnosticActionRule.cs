using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Backstage.LanguageService;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Architecture.Model;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Diagnostics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using PostSharp.VisualStudio.CodeLens.Common;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Architecture
{
    /// <summary>
    /// Immutable rule offering a quick action that adds a component-internal architecture
    /// constraint to a member. Being immutable, one instance may be shared across threads without
    /// locking.
    /// </summary>
    [Immutable]
    internal sealed class ComponentInternalConstraintActionDiagnosticActionRule : ArchitectureConstraintActionRule
    {
        /// <summary>
        /// Member-level action; immutable like its rule, so its state is fixed once constructed.
        /// </summary>
        [Immutable]
        private class ComponentInternalConstraintAction : CustomAttributeQuickAction
        {
        }
    }
}
