using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// The ways in which a licence registration starts, as the pages that offer them name them.
    /// </summary>
    public enum LicenseProcessFlow
    {
        Default,
        Trial,
        Essentials,
        Registering,
        LicenseKeyOnly,
        EvaluationOnly,
        RegisterNow,
        RegisterLicenseServerExpress,
        StartTrial,
        Activate,
        Register
    }

    /// <summary>
    /// Adds the pages of a product family to the licence registration.
    /// </summary>
    public interface ILicenseRegistrationProcessCustomization
    {
        ProductFamily ProductFamily { get; }

        /// <summary>Adds the pages shown before a free edition is registered.</summary>
        void AddFreeEditionLicensePages( List<IWizardPart> parts, IWizardController controller, RegisterLicenseProcess registerLicenseProcess );
    }

    /// <summary>
    /// The customizations that apply to a registration: those of the product family of its manager.
    /// </summary>
    public sealed class LicenseRegistrationProcessCustomizations
    {
        private readonly IReadOnlyList<ILicenseRegistrationProcessCustomization> _customizations;

        public LicenseRegistrationProcessCustomizations( IReadOnlyList<ILicenseRegistrationProcessCustomization>? customizations )
        {
            this._customizations = customizations ?? Array.Empty<ILicenseRegistrationProcessCustomization>();
        }

        public void AddFreeEditionLicensePages( List<IWizardPart> parts, IWizardController controller, RegisterLicenseProcess registerLicenseProcess )
        {
            foreach ( var customization in this._customizations.Where( c => c.ProductFamily == registerLicenseProcess.Manager.ProductFamily ) )
            {
                customization.AddFreeEditionLicensePages( parts, controller, registerLicenseProcess );
            }
        }
    }

    /// <summary>
    /// Registers a licence with a registration manager: an evaluation, a free edition (after the pages of the
    /// customizations) or a licence key or licence server that the user types.
    /// </summary>
    public class RegisterLicenseProcess : IWizardProcess
    {
        private readonly LicenseRegistrationProcessCustomizations _customizations;
        private readonly bool _closeWhenRegistered;

        public RegisterLicenseProcess(
            ILicenseRegistrationManager manager,
            LicenseProcessFlow flow,
            LicenseRegistrationProcessCustomizations customizations,
            bool closeWhenRegistered )
        {
            this.Manager = manager;
            this.Flow = flow;
            this._customizations = customizations;
            this._closeWhenRegistered = closeWhenRegistered;
        }

        public ILicenseRegistrationManager Manager { get; }

        public LicenseProcessFlow Flow { get; }

        /// <summary>The licence to register: a prototype for an evaluation or a free edition, null until a key is typed.</summary>
        public ILicense? License { get; set; }

        public Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            var parts = new List<IWizardPart>();

            switch ( this.Flow )
            {
                case LicenseProcessFlow.Trial or LicenseProcessFlow.StartTrial or LicenseProcessFlow.EvaluationOnly:
                    this.License = this.Manager.CreateEvaluationLicensePrototype();

                    break;

                case LicenseProcessFlow.Default or LicenseProcessFlow.Essentials or LicenseProcessFlow.Activate:
                    this.License = this.Manager.CreateFreeLicensePrototype();
                    this._customizations.AddFreeEditionLicensePages( parts, controller, this );

                    break;

                default:
                    this.License = null;

                    break;
            }

            parts.Add( new RegisterLicensePage( controller, this, this._closeWhenRegistered ) );

            return Task.FromResult( parts.ToArray() );
        }

        /// <summary>
        /// Registers <see cref="License"/> or, when there is none, the licence key or licence server URL given.
        /// </summary>
        public bool TryRegister( string? licenseKeyOrServerUrl, out string? errorMessage )
        {
            var license = this.License;

            if ( license == null )
            {
                var text = licenseKeyOrServerUrl?.Trim() ?? "";

                if ( this.Manager.SupportsLicenseServer && this.Manager.IsLicenseServerUrl( text, out _ ) )
                {
                    return this.Manager.TryRegisterLicenseServer( text, out errorMessage, out _ );
                }

                if ( !this.Manager.TryParse( text, out license ) || license == null )
                {
                    errorMessage = "The license key is not valid.";

                    return false;
                }
            }

            if ( !this.Manager.CanInstallLicense( license ) )
            {
                errorMessage = $"This license cannot be used with {this.Manager.Resources.ProductFamilyName}.";

                return false;
            }

            return this.Manager.TryRegisterLicense( license, out errorMessage, out _ );
        }
    }

    /// <summary>
    /// The last page of a registration: it registers the licence when Next is clicked, and stays with the
    /// error message when the registration fails.
    /// </summary>
    internal sealed class RegisterLicensePage : WizardPage
    {
        private readonly RegisterLicenseProcess _process;
        private readonly bool _closeWhenRegistered;
        private readonly TextBox? _licenseKey;
        private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };

        public RegisterLicensePage( IWizardController controller, RegisterLicenseProcess process, bool closeWhenRegistered )
            : base( controller, process, process.Manager.Resources.RegisterLicenseProcessTitle )
        {
            this._process = process;
            this._closeWhenRegistered = closeWhenRegistered;

            var panel = new StackPanel();

            if ( process.License == null )
            {
                panel.Children.Add( new TextBlock { Text = "License key or license server URL:" } );
                this._licenseKey = new TextBox();
                panel.Children.Add( this._licenseKey );
            }
            else
            {
                panel.Children.Add( new TextBlock { Text = $"Click Next to register: {process.License.Description}.", TextWrapping = TextWrapping.Wrap } );
            }

            panel.Children.Add( this._message );
            this.Content = panel;
        }

        public override Task OnNextAsync()
        {
            if ( !this._process.TryRegister( this._licenseKey?.Text, out var errorMessage ) )
            {
                this._message.Text = errorMessage ?? "The license could not be registered.";

                return Task.CompletedTask;
            }

            if ( this._closeWhenRegistered )
            {
                this._message.Text = "The license has been registered.";
                this.Controller.Close( true );

                return Task.CompletedTask;
            }

            return base.OnNextAsync();
        }
    }
}
