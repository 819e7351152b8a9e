namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    /// <summary>
    /// Determines whether the current location is an interface.
    /// </summary>
    public class IsInterfaceFilter : CachableQuickActionFilter
    {
        /// <inheritdoc />
        public override QuickActionFilterKind Kind => QuickActionFilterKind.IsInterface;
    }
}
