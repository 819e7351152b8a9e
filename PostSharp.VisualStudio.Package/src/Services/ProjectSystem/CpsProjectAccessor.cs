/*
 * Runs caller-supplied read and write callbacks against the MSBuild Project behind a CPS project.
 * Both public methods first await SynchronizationContextRemover.Instance, then resolve a
 * ConfiguredProject, then take the project lock service's read or write lock to get the Project. A
 * ConfiguredProject is found either by matching configuration dimensions among the loaded
 * configurations or, when no configuration is given, by asking for the suggested one. If
 * resolution fails or the project file is invalid, reads return default(T) and writes do nothing.
 * Releasing the lock is attempted in every case, and any exception it throws is ignored.
 */
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.ProjectSystem;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Utils;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Exceptions;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    [Immutable]
    internal sealed class CpsProjectAccessor : IProjectAccessor
    {
        /// <summary>
        /// Created on first read of Instance; the class keeps no per-project state, so one instance
        /// serves every project.
        /// </summary>
        static private CpsProjectAccessor _instance;
        static public CpsProjectAccessor Instance
        {
            get
            {
                return _instance ?? (_instance = new CpsProjectAccessor());
            }
        }

        /// <summary>
        /// Returns null, after tracing a warning, when the unconfigured project is missing or
        /// disposed, or when no configured project fits; both public methods treat null as "skip
        /// the operation".
        /// </summary>
        private static async ValueTask<ConfiguredProject> GetConfiguredProjectAsync(MsBuildProjectInfo msBuildProjectInfo,
            ImmutableDictionary<string, string> configuration)
        {
            string errorMessage = "";
            UnconfiguredProject unconfiguredProject = null;
            try
            {
                unconfiguredProject = msBuildProjectInfo.ProjectCpsContext.UnconfiguredProject;
            }
            catch (ObjectDisposedException error)
            {
                // The exception text is kept only so that the warning below can report why the
                // lookup failed.
                errorMessage = error.ToString();
            }

            if (unconfiguredProject == null)
            {
                // The project is unloading, so we can't get the configured project.
                TraceUtility.TraceWarning($"Failed to retrieve unconfigured CPS project for project '{msBuildProjectInfo.ProjectName}'. {errorMessage}");
                return null;
            }


            ConfiguredProject configuredProject = null;
            try
            {
                if (configuration != null)
                {
                    // A loaded configuration matches when every key in configuration appears in
                    // its dimensions with a case-insensitively equal value; extra dimensions are
                    // ignored. For example, {Configuration=debug} matches {Configuration=Debug,
                    // Platform=AnyCPU}. An empty dictionary matches the first loaded
                    // configuration, and if none match the result stays null.
                    configuredProject = unconfiguredProject.LoadedConfiguredProjects.FirstOrDefault(p =>
                    {
                        bool configurationMatches(IImmutableDictionary<string, string> proposed)
                        {
                            foreach (var kv in configuration)
                            {
                                if (!proposed.TryGetValue(kv.Key, out var value) ||
                                    !string.Equals(value, kv.Value, StringComparison.OrdinalIgnoreCase))
                                {
                                    return false;
                                }
                            }

                            return true;
                        }

                        return configurationMatches(p.ProjectConfiguration.Dimensions);
                    });
                }
                else
                {
                    // In "light" projects, LoadedConfiguredProjects is sometimes empty. In this case, we need to ask for the "suggested project".
                    configuredProject = await unconfiguredProject.GetSuggestedConfiguredProjectAsync();
                }
            }
            catch (ObjectDisposedException error)
            {
                // Disposal during the lookup leaves configuredProject null, so the warning below
                // includes this exception text.
                errorMessage = error.ToString();
            }


            if (configuredProject == null)
            {
                TraceUtility.TraceWarning($"Failed to retrieve configured CPS project for project '{msBuildProjectInfo.ProjectName}'. Configuration: {(configuration == null ? "<suggested>" : string.Join("; ", configuration.Select(kv => $"'{kv.Key}'='{kv.Value}'")))} {errorMessage}");
                return null;
            }

            return configuredProject;
        }

        public async ValueTask<T> ExecuteReadAsync<T>(MsBuildProjectInfo msBuildProjectInfo,
            ImmutableDictionary<string, string> configuration, Func<Project, T> readFunction)
        {
            // Awaited before any project-system call; ExecuteWriteAsync does the same.
            await SynchronizationContextRemover.Instance;

            var configuredProject = await GetConfiguredProjectAsync(msBuildProjectInfo, configuration);
            if (configuredProject == null)
            {
                // Callers cannot tell this default apart from a genuine default result of
                // readFunction.
                return default(T);
            }

            return await configuredProject.Services.ProjectService.Services.ProjectLockService.ReadLockAsync(
                async access =>
                {
                    try
                    {
                        var project = await access.GetProjectAsync(configuredProject);
                        return readFunction(project);
                    }
                    catch (InvalidProjectFileException)
                    {
                        // Catches an InvalidProjectFileException raised by GetProjectAsync or by
                        // readFunction itself, and returns default(T) instead of propagating it.
                        return default(T);
                    }
                    finally
                    {
                        // This is to avoid an exception in ReadLockAsync if the lock was release.
                        try
                        {
                            // Runs whether the read succeeded or threw; anything else thrown above
                            // still propagates after this release attempt.
                            await access.ReleaseAsync();
                        }
                        catch
                        {
                        }
                    }
                });
        }

        public async ValueTask ExecuteWriteAsync(MsBuildProjectInfo msBuildProjectInfo,
            ImmutableDictionary<string, string> configuration, Action<Project> writeAction)
        {
            await SynchronizationContextRemover.Instance;

            var configuredProject = await GetConfiguredProjectAsync(msBuildProjectInfo, configuration);
            if (configuredProject == null)
            {
                return;
            }


            await configuredProject.Services.ProjectService.Services.ProjectLockService.WriteLockAsync(
                async access =>
                {
                    try
                    {
                        // Checks out the project file by its full path before the Project is
                        // fetched and modified.
                        await access.CheckoutAsync(configuredProject.UnconfiguredProject.FullPath);

                        var project = await access.GetProjectAsync(configuredProject);
                        // An InvalidProjectFileException from the checkout, from loading or from
                        // writeAction is swallowed, so the write silently has no effect; other
                        // exceptions propagate.
                        writeAction(project);
                    }
                    catch (InvalidProjectFileException)
                    {
                    }
                    finally
                    {
                        // This is to avoid an exception in WriteLockAsync if the lock was release.
                        try
                        {
                            // Release is attempted after every outcome, and its own failures are
                            // discarded.
                            await access.ReleaseAsync();
                        }
                        catch
                        {
                        }
                    }
                });
        }
    }
}
