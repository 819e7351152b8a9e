/*
 * WPF user control that shows an annotation's details, with its layout defined in the paired XAML.
 */
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.View.CodeLens;

/// <summary>
/// Interaction logic for AnnotationDetailsControl.xaml
/// </summary>
[ThreadAffine]
public partial class AnnotationDetailsControl : UserControl
{
    public AnnotationDetailsControl()
    {
        // Builds the visual tree from the XAML, and its bindings resolve against whatever
        // DataContext the creator assigns.
        InitializeComponent();
    }
}
