namespace PostSharp.Settings
{
    /// <summary>
    /// Product names and images that the settings UI shows for one product.
    /// </summary>
    public abstract class BrandingResources
    {
        public abstract string ProductName { get; }
    }
}
