/*
 * Exports through MEF an editor view-element factory that turns AnnotationDetails models into WPF
 * elements. The editor passes a model to CreateViewElement: an AnnotationDetails model gets a new
 * AnnotationDetailsControl bound to it, and any other model gets null.
 */
using System.Windows;
using PostSharp.Extensibility;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.CodeLens.Common;

namespace PostSharp.VisualStudio.Package.View.CodeLens
{
    [Export(typeof(IViewElementFactory))]
    [Name("Aspect annotation details UI factory")]
    [TypeConversion(from: typeof(AnnotationDetails), to: typeof(FrameworkElement))]
    [Order]
    class AnnotationDetailsViewElementFactory : IViewElementFactory
    {
        static AnnotationDetailsViewElementFactory()
        {
            // Runs once, before the type is first used, so PackageModule is initialized before any
            // control is created.
            PackageModule.EnsureInitialized();
        }
        
        public TView CreateViewElement<TView>(ITextView textView, object model) where TView : class
        {
            if (model is AnnotationDetails annotationDetails)
            {
                var annotationsControl = new AnnotationDetailsControl { DataContext = annotationDetails };
                // If TView is not a type the control can be cast to, 'as' yields null instead of
                // throwing.
                return annotationsControl as TView;
            }

            return default;
        }
    }
}
