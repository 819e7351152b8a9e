using System.Collections.Generic;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    /// <summary>
    /// Restricts the current element based on its type name.
    /// </summary>
    public class LocationTypeFilter : StringFilterBase
    {
        /// <summary>
        /// Same set as Strings; changing it alters how this filter compares and hashes.
        /// </summary>
        public ISet<string> Types => Strings;

        /// <inheritdoc />
        public override QuickActionFilterKind Kind => QuickActionFilterKind.LocationType;
    }
}
