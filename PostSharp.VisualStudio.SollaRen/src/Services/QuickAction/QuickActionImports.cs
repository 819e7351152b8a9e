using PostSharp.Serialization;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    /// <summary>Imports the provider of the quick actions.</summary>
    [PSerializable]
    public sealed class ImportQuickActionProviderAttribute : ImportBaseAttribute<QuickActionProvider>
    {
        public ImportQuickActionProviderAttribute() : base( false ) { }
    }

    /// <summary>Imports the evaluator of the quick action filters.</summary>
    [PSerializable]
    public sealed class ImportQuickActionContextFilterAttribute : ImportBaseAttribute<IQuickActionContextFilterEvaluator>
    {
        public ImportQuickActionContextFilterAttribute() : base( false ) { }
    }
}
