namespace PostSharp.VisualStudio.Abstractions
{
    /// <summary>
    /// The static constructor runs once per AppDomain, on first use, and brings up the backstage services.
    /// </summary>
    internal static class AbstractionsModule
    {
        static AbstractionsModule()
        {
            PostSharp.VisualStudio.Backstage.VsxBackstageInitializer.Initialize( nameof(AbstractionsModule) );
        }

        /// <summary>
        /// Empty: calling it forces the static constructor to run.
        /// </summary>
        public static void EnsureInitialized()
        {
        }
    }
}
