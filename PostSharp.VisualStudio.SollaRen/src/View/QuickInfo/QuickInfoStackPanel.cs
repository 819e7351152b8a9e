/*
 * A WPF stack panel serving as interactive quick info content that reports its own mouse hover and
 * never requests staying open.
 */
using System.Windows.Controls;
using Microsoft.VisualStudio.Language.Intellisense;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.View.QuickInfo;

[ThreadAffine]
public class QuickInfoStackPanel : StackPanel, IInteractiveQuickInfoContent
{
    public bool IsMouseOverAggregated => IsMouseOver;
    public bool KeepQuickInfoOpen => false;
}
