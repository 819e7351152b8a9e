/*
 * Holds project info entries keyed by each entry's own Id, and lets callers look one up from a
 * Visual Studio hierarchy by building that id from it.
 */
namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    public class ProjectInfoCollection : global::PostSharp.VisualStudio.Abstractions.Model.Collections.AwaitableConcurrentKeyedCollection<global::PostSharp.VisualStudio.Abstractions.Model.ProjectSystem.PsProjectId, global::PostSharp.VisualStudio.Package.Services.ProjectSystem.PsProjectInfo>
    {
        protected override global::PostSharp.VisualStudio.Abstractions.Model.ProjectSystem.PsProjectId GetKeyForItem(global::PostSharp.VisualStudio.Package.Services.ProjectSystem.PsProjectInfo item)
        {
            return item.Id;
        }

        public global::PostSharp.VisualStudio.Package.Services.ProjectSystem.PsProjectInfo this[global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy]
        {
            get
            {
                // A new id is built from the hierarchy on each access, so it finds an entry only
                // if it equals the Id stored with that entry.
                var key = new global::PostSharp.VisualStudio.Abstractions.Model.ProjectSystem.PsProjectId(hierarchy);
                return base[key];
            }
        }
    }
}
