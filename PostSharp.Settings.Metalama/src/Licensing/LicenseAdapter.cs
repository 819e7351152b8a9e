/*
 * Presents a Metalama license registration as the settings ILicense. Every property is read from
 * the stored registration properties, and key validation is delegated to the registration service.
 * Nothing can be changed after construction.
 */
using System;
using System.Runtime.InteropServices;
using Metalama.Backstage.Licensing;
using Metalama.Backstage.Licensing.Registration;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Metalama.Licensing;

[Immutable]
internal class LicenseAdapter : ILicense
{
    private readonly ILicenseRegistrationService _licenseRegistrationService;
    private readonly LicenseRegistrationProperties _registrationProperties;

    public LicenseAdapter( ILicenseRegistrationService licenseRegistrationService, LicenseRegistrationProperties registrationProperties, [Optional] bool isPrototype )
    {
        this._licenseRegistrationService = licenseRegistrationService;
        this._registrationProperties = registrationProperties;
        this.IsPrototype = isPrototype;
    }

    public string Description => this._registrationProperties.Description;

    /// <summary>
    /// A missing license id maps to 0 rather than null.
    /// </summary>
    public int LicenseId => this._registrationProperties.LicenseId ?? 0;

    public string Licensee => this._registrationProperties.Licensee;

    public DateTime? ValidTo => this._registrationProperties.ValidTo;

    public DateTime? ToolingValidTo
    {
        get
        {
            // Registrations older than the first generation report no tooling end date, so only
            // later generations expose the subscription end date here.
            if ( this._registrationProperties.Generation < LicenseGeneration.First )
            {
                return null;
            }

            return this._registrationProperties.SubscriptionEndDate;
        }
    }

    public DateTime? SubscriptionEndDate => this._registrationProperties.SubscriptionEndDate;

    /// <summary>
    /// An id that is null or not a valid GUID yields null instead of throwing.
    /// </summary>
    public Guid? LicenseUniqueId => Guid.TryParse( this._registrationProperties.UniqueId, out var guid ) ? guid : (Guid?) null;

    public bool IsEvaluationLicense => this._registrationProperties.LicenseType == LicenseType.Evaluation;

    public bool IsHighestProductEdition
        => this._registrationProperties.Product is LicenseProduct.Platform or LicenseProduct.Enterprise or LicenseProduct.Ultimate;

    public bool IsAudited => this._registrationProperties.Auditable;

    /// <summary>
    /// Only registrations that carry a license id can be installed in the user profile.
    /// </summary>
    public bool CanBeInstalledInUserProfile => this._registrationProperties.LicenseId != null;

    public bool IsPrototype { get; }

    /// <summary>
    /// The edition counts as free if either the product or the license type is Free.
    /// </summary>
    public bool IsFreeEdition => this._registrationProperties.Product == LicenseProduct.Free || this._registrationProperties.LicenseType == LicenseType.Free;

    public string LicenseString => this._registrationProperties.LicenseString;

    public bool Validate( out string? errorDescription )
    {
        // The stored license string is checked again by the service rather than relying on the
        // parsed properties. On failure, the service's error message is passed out unchanged.
        var result = this._licenseRegistrationService.ValidateLicenseKey( this.LicenseString );

        if ( result.IsSuccess )
        {
            errorDescription = null;

            return true;
        }

        errorDescription = result.ErrorMessage;

        return false;
    }
}
