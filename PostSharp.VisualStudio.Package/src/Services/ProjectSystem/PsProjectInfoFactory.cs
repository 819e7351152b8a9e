/*
 * Builds a PsProjectInfo from a project's IDE-side description and its Roslyn project. It first
 * decides whether the project is CPS-based and picks the matching project accessor. It then reads
 * Configuration and Platform once to build a configured accessor, and uses that accessor to find
 * out whether the project multitargets and whether it is licensed.
 */
using PostSharp.Patterns;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Project = Microsoft.Build.Evaluation.Project;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    public static class PsProjectInfoFactory
    {
        internal static async ValueTask<PsProjectInfo> CreateAsync(
            [Required] PsDteProjectInfo dteProjectInfo,
            [Required] Microsoft.CodeAnalysis.Project roslynProject,
            [Required] PsSolutionInfo solution,
            [Required] IAspectFramework aspectFramework,
            bool mayNotBeMultitargeting)
        {
            var projectId = dteProjectInfo.Id;
            // A null project ID is treated as an internal error rather than as a project to skip,
            // so no PsProjectInfo is ever built without an ID.
            if (projectId.IsNull)
            {
                throw new AssertionFailedException($"Failed to retrieve project ID.");
            }

            var projectName = dteProjectInfo.Name;
            var filePath = dteProjectInfo.Path;
            var browseObjectContext = dteProjectInfo.DteProject as IVsBrowseObjectContext;
            // A project counts as CPS exactly when its DTE object implements
            // IVsBrowseObjectContext; the same value chooses the accessor in GetMsBuildAsync.
            var isCps = browseObjectContext != null;
            var language = roslynProject.Language;

            var msBuildProjectInfo = new MsBuildProjectInfo(projectName, filePath, browseObjectContext);
            var msBuild = await GetMsBuildAsync(isCps, msBuildProjectInfo);

            // Because && binds tighter than || and both short-circuit, a false
            // mayNotBeMultitargeting yields true without any MSBuild read. Otherwise the result is
            // true only for a CPS project with a non-empty TargetFrameworks. For example,
            // mayNotBeMultitargeting true on a legacy project gives false without reading
            // anything.
            var isMultitargeting = !mayNotBeMultitargeting || isCps && !string.IsNullOrEmpty(await msBuild.ExecuteReadAsync(project => project.GetPropertyValue("TargetFrameworks")));
            // The licensing check reads whatever properties it needs on demand, through the same
            // configured accessor.
            var isLicensed = await aspectFramework.Licensing.IsProjectLicensedAsync(roslynProject, propertyName => msBuild.ExecuteReadAsync(project => project.GetPropertyValue(propertyName)));

            return new PsProjectInfo(
                dteProjectInfo.DteProject,
                projectId,
                projectName,
                filePath,
                solution,
                isCps,
                language,
                msBuild,
                isMultitargeting,
                isLicensed);
        }

        private static async Task<ConfiguredProjectAccessor> GetMsBuildAsync(bool isCps, MsBuildProjectInfo msBuildProjectInfo)
        {
            IProjectAccessor projectAccessor = isCps ? CpsProjectAccessor.Instance : LegacyProjectAccessor.Instance;

            // Configuration and Platform are read in one pass through the unconfigured accessor,
            // before any configured accessor exists.
            var (configuration, platform) = await projectAccessor.ExecuteReadAsync(
                msBuildProjectInfo,
                null,
                p => (p.GetPropertyValue("Configuration"),
                    p.GetPropertyValue("Platform")));

            var properties = ImmutableDictionary<string, string>.Empty
                .Add("Configuration", configuration)
                .Add("Platform", platform);
            // The returned accessor carries the chosen accessor together with the captured
            // Configuration and Platform values, and every later property read in CreateAsync goes
            // through it.
            return new ConfiguredProjectAccessor(msBuildProjectInfo, projectAccessor, properties);
        }
    }
}
