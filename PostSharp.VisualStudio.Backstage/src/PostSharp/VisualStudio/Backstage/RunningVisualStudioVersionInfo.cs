/*
 * Immutable pair of the host Visual Studio display name and semantic version string; either may be
 * null when detection found nothing.
 */
namespace PostSharp.VisualStudio.Backstage
{
    public class RunningVisualStudioVersionInfo
    {
        public string DisplayName { get; }
        public string SemanticVersion { get; }
        public RunningVisualStudioVersionInfo(string displayName, string semanticVersion)
        {
            DisplayName = displayName;
            SemanticVersion = semanticVersion;
        }
    }
}
