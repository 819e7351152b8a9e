/*
 * Holds two boolean setup settings whose getters and setters both delegate storage to the
 * inherited Options GetOption and SetOption helpers.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.Services.Configuration
{
    [AsyncInitialized]
    [ProjectSettings]
    [Synchronized]
    [OwnExport( typeof(IVsxSetupOptions) )]
    internal class VsxSetupOptions : Options, IVsxSetupOptions
    {
        /// <summary>
        /// No key is passed here, so the base helpers alone decide which stored entry each property
        /// maps to.
        /// </summary>
        public bool HasExecuted { get => this.GetOption<bool>(); set => this.SetOption( value ); }
        
        public bool PrefersLicenseInSourceCode { get => this.GetOption<bool>(); set => this.SetOption( value ); }
    }
}
