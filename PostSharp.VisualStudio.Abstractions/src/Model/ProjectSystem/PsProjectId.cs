/*
 * Identifies a project together with its active solution configuration and platform. The struct's
 * equality rests on one lowercased key string. The key is built either from the DTE project behind
 * a hierarchy or from an explicit file path. Both routes give the null identity when there is no
 * supported project or no path. Equality, hashing and the operators compare only that key, so the
 * public name fields take part only through it.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Abstractions.Utils;
using System;
using System.IO;

namespace PostSharp.VisualStudio.Abstractions.Model.ProjectSystem
{
    public readonly struct PsProjectId : IEquatable<PsProjectId>
    {
        private readonly string? _id;

        public readonly string? SolutionConfigurationName;
        public readonly string? SolutionPlatformName;

        /// <summary>
        /// The key joins path, configuration and platform with "|", so names that differ only in
        /// case give equal identities; a null name adds nothing, so "C:\A.csproj", "Debug", null
        /// gives "c:\a.csproj|debug|".
        /// </summary>
        private static string FormatId(string filePath, string? configurationName, string? platformName)
            => filePath.ToLowerInvariant() + "|" +
               configurationName?.ToLowerInvariant() + "|" +
               platformName?.ToLowerInvariant();

        private PsProjectId(Project? project)
        {
            // A missing or unsupported project gets a null key, the same state as
            // default(PsProjectId).
            if (project == null || !project.IsSupportedProjectKind())
            {
                // This is not a project.
                this.SolutionConfigurationName = null;
                this.SolutionPlatformName = null;
                this._id = null;
                return;
            }

            var configurationManager = project.ConfigurationManager;
            // With no configuration manager or active configuration, both names stay null and the
            // key still holds the file name.
            var configuration = configurationManager?.GetActiveConfigurationSafe();

            this.SolutionConfigurationName = configuration?.ConfigurationName;
            this.SolutionPlatformName = configuration?.PlatformName;

            this._id = FormatId(project.FileName, this.SolutionConfigurationName, this.SolutionPlatformName);
        }

        public PsProjectId(IVsHierarchy hierarchy)
            : this(hierarchy.ToDteProject())
        {
        }

        public PsProjectId(string? filePath, string? solutionConfigurationName, string? solutionPlatformName)
        {
            if (filePath == null)
            {
                // This is null.
                this.SolutionConfigurationName = null;
                this.SolutionPlatformName = null;
                this._id = null;
                return;
            }

            // GetFullPath resolves relative paths against the current directory, so equivalent
            // spellings of one path give the same key.
            var normalizedPath = Path.GetFullPath(filePath);
            this.SolutionConfigurationName = solutionConfigurationName;
            this.SolutionPlatformName = solutionPlatformName;

            this._id = FormatId(normalizedPath, this.SolutionConfigurationName, this.SolutionPlatformName);
        }

        [SafeForDependencyAnalysis]
        public bool IsNull => this._id == null;

        /// <summary>
        /// Gets the project identifier (includes solution configuration name).
        /// </summary>
        public override string ToString() => this._id ?? "null";

        public bool Equals(PsProjectId other) => string.Equals(this._id, other._id);

        public override bool Equals(object? obj)
        {
            // A null object counts as equal only to the null identity.
            if (obj == null)
                return this.IsNull;

            return obj is PsProjectId other && this.Equals(other);
        }

        /// <summary>
        /// The null identity hashes to 0, matching Equals, under which any two null keys are equal.
        /// </summary>
        public override int GetHashCode() => this._id?.GetHashCode() ?? 0;

        public static bool operator ==(PsProjectId left, PsProjectId right)
            => left.Equals(right);

        public static bool operator !=(PsProjectId left, PsProjectId right)
            => !left.Equals(right);

    }

}
