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
    /// constraint to a type, separate from the member-level rule.
    /// </summary>
    [Immutable]
    internal sealed class ComponentInternalConstraintTypeActionDiagnosticActionRule : ArchitectureConstraintActionRule
    {
        /// <summary>
        /// Type-level action; immutable like its rule, so its state is fixed once constructed.
        /// </summary>
        [Immutable]
        private class ComponentInternalConstraintTypeAction : CustomAttributeQuickAction
        {
        }
    }
}
