/*
 * Asks the user why they qualify for the Community edition and records the answer on the license
 * being registered. Four flags drive the page: Next is enabled once any of them is true. When Next
 * is pressed, the first true flag in a fixed order becomes the reason. That reason is written onto
 * the process's license, which must be a MetalamaLicensePrototype, before the base wizard step
 * runs.
 */
#pragma warning disable CS8766
using global::Metalama.Backstage.Licensing;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Metalama.Licensing;
using PostSharp.Settings.Wizard;
using System.Threading.Tasks;
using System.Windows;

namespace PostSharp.VisualStudio.Metalama.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class AskCommunityReasonPage : WizardPage
    {
        /// <summary>
        /// Kept so OnNextAsync can write the chosen reason onto this process's License.
        /// </summary>
        private readonly RegisterLicenseProcess _process;

        public AskCommunityReasonPage( IWizardController controller, RegisterLicenseProcess process ) : base( controller, process, "Community edition" )
        {
            this._process = process;
            this.InitializeComponent();
        }

        public bool IsIndividual { get; set; }

        public bool IsNonCommercial { get; set; }
        
        public bool IsSmallBusiness { get; set; }

        public bool IsOpenSource { get; set; }

        /// <inheritdoc />
        public override bool NextButtonEnabled => this.IsIndividual || this.IsNonCommercial || this.IsSmallBusiness || this.IsOpenSource;

        public override Task OnNextAsync()
        {
            // The checks run in a fixed priority order: Individual, NonCommercial, SmallBusiness,
            // then OpenSource. For example, with IsSmallBusiness and IsOpenSource both true, the
            // reason is SmallBusiness. NotSpecified results only when no flag is set.
            var licenseReason =
                this.IsIndividual
                    ? CommunityLicenseReason.Individual
                    : this.IsNonCommercial
                        ? CommunityLicenseReason.EducationalOrNonCommercial
                        : this.IsSmallBusiness
                            ? CommunityLicenseReason.SmallBusiness
                            : this.IsOpenSource
                                ? CommunityLicenseReason.OpenSource
                                : CommunityLicenseReason.NotSpecified;

            ((MetalamaLicensePrototype) this._process.License).CommunityLicenseReason = licenseReason;

            // The reason is assigned before base navigation runs.
            return base.OnNextAsync();
        }

        private void OnNonCommercialReasonClicked( object sender, RoutedEventArgs e )
        {
            // This only sets the flag and leaves the other flags unchanged.
            this.IsNonCommercial = true;
        }
    }
}
