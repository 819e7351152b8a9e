/*
 * Exposes two boolean metrics display settings through IMetricsOptions, with each getter and
 * setter going through the base Options class's GetOption and SetOption.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.Package.Services.Configuration
{
    /// <summary>
    /// The Synchronized threading model runs calls on an instance one at a time, so reads and
    /// writes of these options don't interleave across threads.
    /// </summary>
    [Synchronized]
    [OwnExport( typeof(IMetricsOptions) )]
    internal class MetricsOptions : Options, IMetricsOptions
    {
        public bool ShowAvoidedRatio
        {
            get { return this.GetOption<bool>(); }
            set { this.SetOption( value ); }
        }

        public bool ShowSavedRatio
        {
            get { return this.GetOption<bool>(); }
            set { this.SetOption( value ); }
        }
    }
}
