using System.Collections.Generic;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    /// <summary>
    /// Restricts the current element based on its base type fully qualified name.
    /// </summary>
    public class LocationBaseTypeFilter : StringFilterBase
    {
        /// <summary>
        /// Same set instance as Strings, so adding or removing type names here changes this
        /// filter's equality and hash code.
        /// </summary>
        public ISet<string> Types => Strings;

        /// <inheritdoc />
        public override QuickActionFilterKind Kind => QuickActionFilterKind.LocationBaseType;
    }
}
