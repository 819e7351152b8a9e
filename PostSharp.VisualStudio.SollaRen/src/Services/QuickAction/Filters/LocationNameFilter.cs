using System.Collections.Generic;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    /// <summary>
    /// Restricts the current element based on its name.
    /// </summary>
    public class LocationNameFilter : StringFilterBase
    {
        /// <summary>
        /// Exposes the underlying Strings set; edits here change equality and hashing of the
        /// filter.
        /// </summary>
        public ISet<string> Names => Strings;

        /// <inheritdoc />
        public override QuickActionFilterKind Kind => QuickActionFilterKind.LocationName;
    }
}
