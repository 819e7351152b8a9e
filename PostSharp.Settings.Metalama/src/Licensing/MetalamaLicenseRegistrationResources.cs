/*
 * Fixed texts and the license document that the registration resources interface supplies for this
 * product family. Every value is a constant, or a get-only property set once per instance.
 */
using System.IO;
using System.Reflection;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Metalama.Licensing
{
    internal class MetalamaLicenseRegistrationResources: ILicenseRegistrationResources
    {
        public string ProductFamilyName => "Metalama";

        public string HighestProductEditionName => "Metalama Professional";

        /// <summary>
        /// Reads the license document from a resource embedded in this assembly under this exact
        /// name. GetManifestResourceStream returns null when no such resource is present, and the
        /// null-forgiving operator hides that case from callers.
        /// </summary>
        public Stream GetLicenseDocument() => this.GetType().Assembly.GetManifestResourceStream( "PostSharp.Settings.Metalama.Resources.LICENSE.md" )!;

        public string PurchaseWebLink { get; } = "https://vendor.example/links/metalama-purchase";
        public string RegisterLicenseProcessTitle { get; } = "Select from the license options below to begin using Metalama.";
        /// <summary>
        /// The trial length in this title and in TryHighestEditionDescription is plain text. The
        /// two must be kept in step by hand.
        /// </summary>
        public string TryHighestEditionProcessTitle { get; } = "Begin Your 45-Day Trial.";
        public string StartFreeTitle { get; } = "Use Metalama Community";
        public string StartFreeDescription { get; } = "Start using Metalama Community. Free for non-commercial use, individuals and businesses with up to 3 users.";

        public string TryHighestEditionTitle { get; } = "Try Metalama Professional";
        public string TryHighestEditionDescription { get; } = "Start your 45-day evaluation of Metalama Professional.";
        /// <summary>
        /// The file name offered when the license document is shown or saved, separate from the
        /// embedded resource name above.
        /// </summary>
        public string LicenseDocumentPublicFileName { get; } = "License and Support Agreement for PostSharp and Metalama.md";
    }
}
