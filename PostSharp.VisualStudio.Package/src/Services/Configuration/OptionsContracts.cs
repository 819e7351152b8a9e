using System;
using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.Package.Services.Configuration
{
    /// <summary>
    /// The product whose content the learning hub shows.
    /// </summary>
    public enum LearningHubProduct
    {
        None,
        PostSharp,
        Metalama,
        Both
    }

    public interface ILearningHubOptions : IOptions
    {
        bool OpenOnStartup { get; set; }

        string AreasOfInterest { get; set; }

        LearningHubProduct Product { get; set; }
    }

    public interface IVsxSetupOptions : IOptions
    {
        bool HasExecuted { get; set; }

        bool PrefersLicenseInSourceCode { get; set; }
    }

    /// <summary>
    /// Marks options that belong to the settings of the extension's setup rather than to one feature.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    internal sealed class ProjectSettingsAttribute : Attribute
    {
    }
}
