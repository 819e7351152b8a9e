/*
 * Turns a Roslyn document into a RoslynDocumentInfo that lists every project target in the
 * solution containing the same file path. Null is returned when the document, its own project
 * target or every matching target is missing.
 */
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using System.Collections.Immutable;
using System.Linq;

namespace PostSharp.VisualStudio.SollaRen.Services.Language
{
    public static class SolutionInfoExtensions
    {
        public static RoslynDocumentInfo? GetRoslynDocumentContext(this ISolutionInfo solution, Document? document)
        {
            if (document == null)
            {
                return null;
            }

            // Looking up by file path rather than document id also finds the file in other
            // projects; Distinct drops repeated project ids.
            var projectIds = document.Project.Solution.GetDocumentIdsWithFilePath(document.FilePath)
                .Select(d => d.ProjectId)
                .Distinct()
                .ToList();

            if (projectIds.Count == 0)
            {
                return null;
            }

            // The document's own project must be known to the solution info. Its Language is used
            // for the result even when other listed projects differ.
            var mainProject = solution?.GetProjectTarget(document.Project.Id)?.Project;
            if (mainProject == null)
            {
                return null;
            }

            // Ids with no project target are skipped, and Distinct removes targets that share a
            // project.
            var projects = projectIds
                .Select(id => solution.GetProjectTarget(id))
                .Where(t => t != null)
                .Select(t => t.Project)
                .Distinct()
                .ToList();

            if (projects.Count == 0)
            {
                return null;
            }

            return new RoslynDocumentInfo(document, projects.ToImmutableList(), solution, mainProject.Language);
        }
    }
}
