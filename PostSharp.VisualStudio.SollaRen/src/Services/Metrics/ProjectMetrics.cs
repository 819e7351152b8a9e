/*
 * Reports a project's name and line-count metrics, reading the counts from the aspect database
 * project fetched once in the constructor.
 */
using PostSharp.Constraints;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Metrics;
using PostSharp.VisualStudio.SollaRen.DataSources;

namespace PostSharp.VisualStudio.SollaRen.Services.Metrics;

[Immutable]
public class ProjectMetrics : IProjectMetrics
{
    [Reference]
    private readonly IProjectTargetInfo _project;

    private readonly AspectDbProject _aspectDbProject;

    public bool MetricsSupported => true;

    public string ProjectName => _project.Name;

    /// <summary>
    /// Null when assembly info is missing or its total is zero; otherwise the project's PostSharp
    /// lines are subtracted, e.g. 500 avoided minus 120 gives 380.
    /// </summary>
    public int? LinesOfCodeAvoided => _aspectDbProject.AspectInfo?.Assembly is not null && _aspectDbProject.AspectInfo.Assembly.TotalLinesOfCodeAvoided != 0 ? _aspectDbProject.AspectInfo.Assembly.TotalLinesOfCodeAvoided - _aspectDbProject.PostSharpLinesOfCode : null;

    /// <summary>
    /// A zero manual line count is reported as null rather than as a real total.
    /// </summary>
    public int? TotalLinesOfCode => _aspectDbProject != null && _aspectDbProject.ManualLinesOfCode != 0 ? _aspectDbProject.ManualLinesOfCode : null;

    public ProjectMetrics([Required] IProjectTargetInfo project)
    {
        _project = project;
        _aspectDbProject = _project.AspectDb();
    }
}
