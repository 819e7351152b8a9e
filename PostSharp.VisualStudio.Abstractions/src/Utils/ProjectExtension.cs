using System;
using PostSharp.Settings;
using PostSharp.Settings.ErrorHandling;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    /// <summary>
    ///  Class that contains methods for safe access to <see cref="EnvDTE.Project"/>.
    /// </summary>
    public static class ProjectExtension
    {
        /// <summary>
        /// This method returns the full name of the property <see cref="EnvDTE.Project.FullName"/>.
        /// If an exception occurs while attempting to get the value, the exception is handled and null is returned. 
        /// </summary>
        /// <param name="project">The <see cref="EnvDTE.Project"/>.</param>
        /// <returns>The full name of the property <see cref="EnvDTE.Project.FullName"/>. If an exception is catched, null is returned.</returns>
        public static string GetFullNameSafe( this EnvDTE.Project project )
		{
			// Every Safe accessor in this class returns null for a null project and traces a
			// warning instead of throwing, since reading DTE properties can throw for unloaded or
			// unavailable projects.
			if (project == null) return null;

			try {
				return project.FullName;
			} catch (Exception) {
				TraceUtility.TraceWarning("Cannot get project FullName");
				return null;
			}
		}

		/// <summary>
		/// This method returns the Name of the property <see cref="EnvDTE.Project.Name"/>.
		/// If an exception occurs while attempting to get the value, the exception is handled and null is returned. 
		/// </summary>
		/// <param name="project">The <see cref="EnvDTE.Project"/>.</param>
		/// <returns>The value of the property <see cref="EnvDTE.Project.Name"/>. If an exception is catched, null is returned.</returns>
		public static string GetNameSafe( this EnvDTE.Project project )
		{
			if (project == null) return null;

			try {
				return project.Name;
			} catch (Exception) {
				TraceUtility.TraceWarning("Cannot get project Name");
				return null;
			}
		}

        /// <summary>
        /// This method returns the UniqueName of the property <see cref="EnvDTE.Project.UniqueName"/>.
        /// If an exception occurs while attempting to get the value, the exception is handled and null is returned.
        /// </summary>
        /// <param name="project">The <see cref="EnvDTE.Project"/>.</param>
        /// <returns>The value of the property <see cref="EnvDTE.Project.UniqueName"/>. If an exception is catched, null is returned.</returns>
        public static string GetUniqueNameSafe( this EnvDTE.Project project)
        {
            if (project == null) return null;
            try
            {
                return project.UniqueName;
            }
            catch (Exception)
            {
                TraceUtility.TraceWarning("Cannot get project UniqueName");
                return null;
            }
        }

		/// <summary>
		/// This method returns the kind of the property <see cref="EnvDTE.Project.Kind"/>.
		/// If an exception occurs while attempting to get the value, the exception is handled and null is returned. 
		/// </summary>
		/// <param name="project">The <see cref="EnvDTE.Project"/>.</param>
		/// <returns>The kind of the property <see cref="EnvDTE.Project.Kind"/>. If an exception is catched, null is returned.</returns>
		public static string GetKindSafe( this EnvDTE.Project project )
		{
			if (project == null) return null;

			try {
				// Callers compare this value with the supported kind GUID strings, so a null here
				// means unsupported.
				return project.Kind;
			} catch (Exception) {
				TraceUtility.TraceWarning("Cannot get project Kind");
				return null;
			}
		}
	}
}
