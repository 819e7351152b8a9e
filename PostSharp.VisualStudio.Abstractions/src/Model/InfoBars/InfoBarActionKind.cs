namespace PostSharp.VisualStudio.Abstractions.Model.InfoBars
{
    /// <summary>
    /// How an info bar shows an action. The default is a button.
    /// </summary>
    public enum InfoBarActionKind
    {
        Button,
        Hyperlink,
        Default = Button
    }
}
