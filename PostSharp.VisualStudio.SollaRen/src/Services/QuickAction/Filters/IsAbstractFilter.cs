namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    /// <summary>
    /// Determines whether the current location is abstract.
    /// </summary>
    public class IsAbstractFilter : CachableQuickActionFilter
    {

        /// <inheritdoc />
        public override QuickActionFilterKind Kind => QuickActionFilterKind.IsAbstract;
    }

}
