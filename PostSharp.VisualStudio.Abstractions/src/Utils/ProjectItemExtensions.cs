using System;
using EnvDTE;
using PostSharp.Settings;
using PostSharp.Settings.ErrorHandling;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    /// <summary>
    ///  Class that contains methods for safe access to <see cref="EnvDTE.ProjectItem"/>.
    /// </summary>
    public static class ProjectItemExtensions
    {
	    /// <summary>
		/// This method returns the Name of the property <see cref="EnvDTE.ProjectItem.Name"/>.
		/// If an exception occurs while attempting to get the value, the exception is handled and null is returned. 
		/// </summary>
		/// <param name="projectItem">The <see cref="ProjectItem"/>.</param>
		/// <returns>The value of the property <see cref="EnvDTE.ProjectItem.Name"/>. If an exception is catched, null is returned.</returns>
		public static string GetNameSafe( this ProjectItem projectItem )
        {
	        if (projectItem == null) return null;

            try
            {
                return projectItem.Name;
            }
            catch (Exception)
            {
	            // The warning text says project although this reads a project item name; a null
	            // item or a failed read returns null.
	            TraceUtility.TraceWarning("Cannot get project Name");
				return null;                
            }
        }
    }
}
