/*
 * A WPF user control that lets the user pick which product the learning hub shows, storing the
 * choice in the options of the view model set as its DataContext. When the DataContext changes,
 * the control is enabled only if a view model is present. A "Both" product is then resolved from
 * the user's licenses and saved, and the matching radio button is checked. The two click handlers
 * save the picked product through the object returned by GetEditable. Each handler sends
 * exceptions to HandleException, which asks a per-method handler whether to swallow the exception,
 * rethrow the original or throw another.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Aspects;
using PostSharp.ImplementationDetails.AspectInitializers;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.VisualStudio.Package.Services.Configuration;

namespace PostSharp.VisualStudio.Package.View.LearningHub;

/// <summary>
/// Interaction logic for AreasOfInterestControl.xaml
/// </summary>
[ThreadAffine]
public partial class AreasOfInterestControl : UserControl
{
    public AreasOfInterestControl()
    {
        this.InitializeComponent();
        this.DataContextChanged += this.OnDataContextChanged;
        // Starts disabled unless a view model is already set; OnDataContextChanged updates this
        // whenever the DataContext changes.
        this.IsEnabled = this.AreasOfInterestViewModel != null;
    }

    /// <summary>
    /// A direct cast, so a non-null DataContext of any other type throws InvalidCastException on
    /// every read.
    /// </summary>
    private AreasOfInterestViewModel AreasOfInterestViewModel => (AreasOfInterestViewModel)this.DataContext;

    private void OnDataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
    {
        try
        {
            if ( this.AreasOfInterestViewModel != null )
            {
                this.IsEnabled = true;

                if ( this.AreasOfInterestViewModel.Options.Product == LearningHubProduct.Both )
                {
                    var access = SettingsServices.Instance.LicenseManager.UserLicenses.ToList();

                    // With no licenses, Count is 0 and Metalama is chosen; with licenses, Metalama
                    // wins if any description starts with "Metalama", otherwise PostSharp.
                    var isMetalama = access.Count <= 0 || access.Any( x => x.License.Description.StartsWith( "Metalama" ) );

                    this.AreasOfInterestViewModel.Options.Product =
                        isMetalama ? LearningHubProduct.Metalama : LearningHubProduct.PostSharp;

                    this.AreasOfInterestViewModel.Options.Save();
                }

                // Any product other than PostSharp or Metalama leaves both radio buttons
                // unchanged.
                switch ( this.AreasOfInterestViewModel.Options.Product )
                {
                    case LearningHubProduct.PostSharp:
                        this.postSharpRadioButton.IsChecked = true;

                        break;

                    case LearningHubProduct.Metalama:
                        this.metalamaRadioButton.IsChecked = true;

                        break;
                }
            }
            else
            {
                this.IsEnabled = false;
            }
        }
        catch ( Exception e1 )
        {
            // HandleException returns true only for flow behaviors it does not map itself; then
            // the bare throw rethrows the original exception with its stack trace.
            if ( HandleException( e1, AreasOfInterestControlAspects.OnDataContextChangedMethod, AreasOfInterestControlAspects.ExceptionHandlerAspect01.OnException ) )
            {
                throw;
            }
        }
    }

    private void OnMetalamaClicked( object sender, RoutedEventArgs e )
    {
        try
        {
            this.SetLearningHubProduct( LearningHubProduct.Metalama );
        }
        catch ( Exception e1 )
        {
            if ( HandleException( e1, AreasOfInterestControlAspects.OnMetalamaClickedMethod, AreasOfInterestControlAspects.ExceptionHandlerAspect02.OnException ) )
            {
                throw;
            }
        }
    }

    private void OnPostSharpClicked( object sender, RoutedEventArgs e )
    {
        try
        {
            this.SetLearningHubProduct( LearningHubProduct.PostSharp );
        }
        catch ( Exception e1 )
        {
            if ( HandleException( e1, AreasOfInterestControlAspects.OnPostSharpClickedMethod, AreasOfInterestControlAspects.ExceptionHandlerAspect03.OnException ) )
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Writes through the object from GetEditable, unlike OnDataContextChanged, which sets and
    /// saves Options directly.
    /// </summary>
    private void SetLearningHubProduct( LearningHubProduct product )
    {
        var editableOptions = (ILearningHubOptions)this.AreasOfInterestViewModel.Options.GetEditable();

        editableOptions.Product = product;

        editableOptions.Save();
    }

    // Returns true when the original exception must be rethrown.
    private static bool HandleException( Exception exception, MethodBase method, Action<MethodExecutionArgs> onException )
    {
        // Null instance and arguments; the handler gets only the method and the exception.
        var args = new MethodExecutionArgs( null, null );
        args.Method = method;
        args.Exception = exception;

        onException( args );

        // Continue and Return swallow the exception, and ThrowException throws args.Exception,
        // which the handler may have replaced. Any other value, such as RethrowException, returns
        // true so the caller rethrows the original.
        switch ( args.FlowBehavior )
        {
            case FlowBehavior.Continue:
            case FlowBehavior.Return:
                args.Exception = null;

                return false;

            case FlowBehavior.ThrowException:
                throw args.Exception;

            default:
                return true;
        }
    }
}
