/*
 * Builds a map from assembly name to output-owning project path and project-target id for one
 * project target, covering the target's own Roslyn project and every project it references.
 * ResolveReferences clears the shared _references dictionary, adds the root project, then walks
 * AllProjectReferences. A reference is added from the solution's Roslyn-id index when that lookup
 * yields target info; otherwise its MSBuild project is found or loaded so a target framework can
 * be picked for its id. Because all state sits in one field that each call replaces, calls must
 * not overlap.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.VisualBasic;
using NuGet.Frameworks;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.TargetFrameworks;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;

#pragma warning  disable CS0436, CS0114

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    /// <summary>
    /// Resolves paths to assembly references based on MSBuild evaluation.
    /// This one also attempts to find assemblies in project references.
    /// </summary>
    [ThreadUnsafe]
    public sealed class ProjectReferencesResolver
    {
        private readonly PsProjectTargetInfo _projectTarget;

        private readonly Solution _roslynSolution;

        /// <summary>
        /// The list of referenced assemblies.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableDictionary<string, ResolvedAssemblyReference> _references;

        public ProjectReferencesResolver(Solution roslynSolution, PsProjectTargetInfo projectTarget)
        {
            _roslynSolution = roslynSolution;
            _projectTarget = projectTarget;
        }

        public ImmutableDictionary<string, ResolvedAssemblyReference> ResolveReferences()
        {
            // A new dictionary per call keeps results from a previous call out; the returned
            // immutable copy is unaffected by later calls.
            _references = new();
           
            var roslynProject = GetRoslynProject(_projectTarget);

            if (roslynProject != null)

            {
                // The root project is added before any reference, so its assembly name claims its
                // key first.
                this.AddLoadedReference(_projectTarget, roslynProject);

                foreach (var roslynReference in roslynProject.AllProjectReferences)
                {
                    this.AddRoslynReference(roslynReference);
                }                
            }

            return _references.ToImmutableDictionary();
        }

        private Project GetRoslynProject(Microsoft.CodeAnalysis.ProjectId roslynProjectId) => _roslynSolution.GetProject(roslynProjectId);

        private Project GetRoslynProject(PsProjectTargetInfo projectConfiguration) => this.GetRoslynProject(projectConfiguration.RoslynProjectId);

        private void AddRoslynReference(ProjectReference roslynReference)
        {
            var referencedProject = this.GetRoslynProject(roslynReference.ProjectId);

            // References whose project is absent from the Roslyn solution are silently skipped.
            if (referencedProject == null) return;

            var projectConfiguration = _projectTarget.Solution.ProjectTargetsByRoslynId[roslynReference.ProjectId];

            // A null lookup means the project has no target info here, so its id has to be built
            // from MSBuild data instead.
            if (projectConfiguration != null)
            {
                this.AddLoadedReference(projectConfiguration, referencedProject);
            }
            else
            {
                this.AddUnloadedReference(roslynReference, referencedProject);
            }
        }

        private void AddReference([Required] PsProjectTargetId referenceId, string referenceAssemblyName, string referenceFilePath)
        {
            // An empty assembly name or file path yields no entry rather than an unusable one.
            if (string.IsNullOrEmpty(referenceAssemblyName) || string.IsNullOrEmpty(referenceFilePath))
                return;

            // The first entry for an assembly name wins; if two projects both produce "Lib", the
            // later one is ignored rather than throwing on Add.
            if (!_references.ContainsKey(referenceAssemblyName))
            {
                _references.Add(referenceAssemblyName, new(referenceFilePath, referenceId));
            }
        }

        private void AddLoadedReference(PsProjectTargetInfo reference, Project referencedProject)
        {
            this.AddReference(reference.Id, referencedProject.AssemblyName, referencedProject.FilePath);
        }

        private void AddUnloadedReference(ProjectReference roslynReference, Project referencedProject)
        {
            var project = referencedProject.Solution.GetProject(roslynReference.ProjectId);

            if (project == null)
                return;

            // Try to find the referenced project in our own solution because we want to respect
            // the project reference while Roslyn does not try to parse all projects in a solution
            // and it reports the reference to the PostSharp.xxx.config project as an external reference.
            var projectPath = project.FilePath;
            var loadedProject = FindProject(projectPath);

            // Without an MSBuild project there is no TargetFrameworks property to consult, so no
            // entry is added.
            if (loadedProject == null)
                return;

            var targetFrameworks = loadedProject.GetPropertyValue("TargetFrameworks");
            // Stays null when the project declares no TargetFrameworks list, and the id is then
            // built with a null framework.
            var targetFramework = default(string);

            if (!string.IsNullOrEmpty(targetFrameworks))
            {
                // For a value like "net6.0;net48", the list is split and each entry parsed, and
                // GetNearest picks the one nearest to this target's own framework.
                targetFramework = NuGetFrameworkUtility.GetNearest(
                    FrameworkVersionUtils.SplitTargetFrameworksProperty(targetFrameworks),
                    _projectTarget.TargetFramework,
                    NuGetFramework.Parse);
            }

            // The unloaded project borrows this target's solution configuration and platform,
            // since it has no configuration of its own here.
            this.AddReference(
                new PsProjectTargetId(
                    new PsProjectId(
                        project.FilePath,
                        _projectTarget.Project.Id.SolutionConfigurationName,
                        _projectTarget.Project.Id.SolutionPlatformName),
                    targetFramework),
                project.AssemblyName,
                project.FilePath);
        }

        private static Microsoft.Build.Evaluation.Project? FindProject([Required] string path)
        {
            // Try to find the referenced project in our own solution because we want to respect
            // the project reference while Roslyn does not try to parse all projects in a solution
            // and it reports the reference to the PostSharp.xxx.config project as an external reference.
            foreach (var loadedProject in Microsoft.Build.Evaluation.ProjectCollection.GlobalProjectCollection.LoadedProjects)
            {
                // Paths are compared case-insensitively, so differing letter case in the same path
                // still matches.
                if (string.Equals(loadedProject.FullPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    return loadedProject;
                }
            }

            // Loading through the global collection registers the project there, so a later lookup
            // for the same path finds it in the loop above.
            return LoadProject(path);
        }

        private static Microsoft.Build.Evaluation.Project? LoadProject(string path)
        {
            if (!File.Exists(path))
            {
                // A missing file only logs a warning and yields null.
                TraceUtility.TraceWarning("Reference to a nonexistent project file: {0}.", path);
            }
            else
            {
                try
                {
                    return Microsoft.Build.Evaluation.ProjectCollection.GlobalProjectCollection.LoadProject(path);
                }
                catch (Exception exception)
                {
                    // Load failures are logged and swallowed, so one broken project file does not
                    // stop the rest of the resolution.
                    TraceUtility.TraceError("Cannot load project {0}: {1}", path, exception);
                }
            }
            return null;
        }
    }
}
