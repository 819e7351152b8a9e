using System;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer;

public sealed partial class AspectExplorerControl : UserControl, IDisposable
{
}
