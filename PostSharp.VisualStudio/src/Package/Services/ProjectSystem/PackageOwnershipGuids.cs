namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    /// <summary>
    /// The resource that the packages of the extension share: the subscription to the IDE's solution events,
    /// which only one of them may own.
    /// </summary>
    internal static class PackageOwnershipGuids
    {
    }
}
