/*
 * Adds the Community-reason page to the free-edition steps of the license registration wizard for
 * the Metalama product family. It is exported under ILicenseRegistrationProcessCustomization
 * through OwnExport.
 */
using System.Collections.Generic;

using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Metalama.Licensing
{
    [OwnExport( typeof(ILicenseRegistrationProcessCustomization) )]
    internal class MetalamaLicenseRegistrationProcessCustomization : ILicenseRegistrationProcessCustomization
    {
        #region Implementation of ILicenseRegistrationProcessCustomization

        public void AddFreeEditionLicensePages(
            List<IWizardPart> parts,
            IWizardController controller,
            RegisterLicenseProcess registerLicenseProcess )
        {
            // The page receives the same registration process, so the reason it records lands on
            // that process's license.
            parts.Add( new AskCommunityReasonPage( controller, registerLicenseProcess ) );
        }

        public ProductFamily ProductFamily => ProductFamily.Metalama;

        #endregion
    }
}
