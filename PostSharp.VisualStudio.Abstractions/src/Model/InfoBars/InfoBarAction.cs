using System;

namespace PostSharp.VisualStudio.Abstractions.Model.InfoBars
{
    /// <summary>
    /// Represents an action button in an infobar.
    /// </summary>
    public record InfoBarAction(
        string Title,
        Action Action,
        bool CloseOnClick = true,
        InfoBarActionKind Kind = InfoBarActionKind.Default);
}
