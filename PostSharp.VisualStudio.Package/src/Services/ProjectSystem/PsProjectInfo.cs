/*
 * Represents one Visual Studio project with its identity (file, configuration, platform),
 * solution, language, per-target collections and access to its evaluated MSBuild model. One
 * constructor builds it from names alone. The other wraps a DTE project with its MSBuild accessor
 * and records the project file's last write time. ReadAsync and WriteAsync pass work straight to
 * that accessor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using Project = EnvDTE.Project;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem;

[NotifyPropertyChanged( PreventFalsePositives = true )]
public sealed class PsProjectInfo : IProjectInfo
{
    internal PsProjectInfo(
        string name,
        string fileName,
        string? configurationName = null,
        string? platformName = null,
        PsSolutionInfo? solution = null,
        string? language = null )
    {
        Microsoft.VisualStudio.Shell.ThreadHelper.CheckAccess();
        // The id combines file, configuration and platform, so one project file under two
        // configurations yields two distinct ids.
        this.Id = new PsProjectId( fileName, configurationName, platformName );
        this.Name = name;
        this.FilePath = fileName;
        this.Solution = solution;
        this.Language = language;
    }

    internal PsProjectInfo(
        Project dteProject,
        PsProjectId id,
        string? name,
        string? filePath,
        PsSolutionInfo? solution,
        bool isCps,
        string? language,
        ConfiguredProjectAccessor msBuild,
        bool isMultiTargeting,
        bool isVsxLicensed )
    {
        this.DteProject = dteProject;
        this.Id = id;
        this.Name = name;
        this.FilePath = filePath;
        this.Solution = solution;
        this.IsCps = isCps;
        this.Language = language;
        this.MsBuild = msBuild;
        this.IsMultiTargeting = isMultiTargeting;
        this.IsVsxLicensed = isVsxLicensed;

        // Taken once at construction and never refreshed. A null path throws, while a missing file
        // returns a fixed default time instead of failing.
        this.FileTime = File.GetLastWriteTime( this.FilePath );
    }

    public PsProjectId Id { get; }

    public Project DteProject { get; }

    public string? Name { get; }

    public string? FilePath { get; }

    public DateTime FileTime { get; }

    public PsSolutionInfo? Solution { get; }

    /// <summary>
    /// Explicit interface members expose the concrete solution and target collection under the
    /// interface's types.
    /// </summary>
    ISolutionInfo? IProjectInfo.Solution => this.Solution;

    public bool IsCps { get; }

    public string? Language { get; }

    public ProjectTargetInfoCollection Targets { get; } = new();

    IEnumerable<IProjectTargetInfo> IProjectInfo.Targets => this.Targets;

    /// <summary>
    /// Starts empty and is not filled by this class.
    /// </summary>
    public ProjectTargetInfoByRoslynIdCollection TargetsByRoslynId { get; } = new();

    internal ConfiguredProjectAccessor MsBuild { get; }

    public bool IsMultiTargeting { get; }

    public bool IsVsxLicensed { get; }

    /// <summary>
    /// Runs the delegate against the MSBuild evaluation project via the accessor and returns its
    /// result asynchronously.
    /// </summary>
    public ValueTask<T> ReadAsync<T>( Func<Microsoft.Build.Evaluation.Project, T> func )
        => this.MsBuild.ExecuteReadAsync( func, null );

    public ValueTask WriteAsync( Action<Microsoft.Build.Evaluation.Project> writeAction )
        => this.MsBuild.ExecuteWriteAsync( writeAction, null );

    public override string ToString() => $"{{PsProjectInfo Id={this.Id}}}";
}
