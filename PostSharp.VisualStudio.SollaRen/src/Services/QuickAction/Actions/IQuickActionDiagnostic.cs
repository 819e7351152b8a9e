using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions
{
    /// <summary>
    /// A rule that also reports a diagnostic where its actions apply.
    /// </summary>
    public interface IQuickActionDiagnostic
    {
        SeverityType Severity { get; }

        string Id { get; }

        string Title { get; }

        string MessageFormat { get; }

        object[] GetMessageArguments( QuickActionContext context );
    }
}
