using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    /// <summary>
    /// The visibilities of the members that a multicast attribute targets.
    /// </summary>
    [NotifyPropertyChanged]
    public sealed class MemberVisibility
    {
        public bool IncludePublic { get; set; } = true;

        public bool IncludeProtected { get; set; } = true;

        public bool IncludeInternal { get; set; } = true;

        public bool IncludePrivate { get; set; } = true;

        /// <summary>Whether any visibility is targeted.</summary>
        public bool IncludeAny => this.IncludePublic || this.IncludeProtected || this.IncludeInternal || this.IncludePrivate;
    }
}
