using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
// ReSharper disable InconsistentNaming
#pragma warning disable 1591

using EnvDteProject = EnvDTE.Project;
using EnvDteProjectItem = EnvDTE.ProjectItem;

using ShellInterop = Microsoft.VisualStudio.Shell.Interop;

using PostSharp.Settings;
using PostSharp.Settings.ErrorHandling;
#pragma warning restore 1591

namespace PostSharp.VisualStudio.Abstractions.Utils
{
	/// <summary>
	/// General methods for use of DTE.
	/// </summary>
	public static class DteHelpers
	{
		/// <summary>
		/// Project kind GUIDs compared as exact strings, so case and brace format must match what
		/// the project reports.
		/// </summary>
		private static readonly ImmutableHashSet<string> _supportedProjects = ImmutableHashSet.Create(
				"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}",
				"{9A19103F-16F7-4668-BE54-9A1E7A4F7556}",
				"{F184B08F-C81C-45F6-A57F-5ABD9991F28F}",
				"{778DAE3C-4631-46EA-AA77-85C1314464D9}"
		);

        /// <summary>
        /// Gets the DTE project from a given <see cref="ShellInterop.IVsHierarchy"/>. Returns null if not supported".
        /// </summary>
        /// <param name="hierarchy"> The object implementing the <see cref="ShellInterop.IVsHierarchy"/> interface.</param>
        /// <returns>The DTE project which corresponds to the <see cref="ShellInterop.IVsHierarchy"/>.</returns>
		public static EnvDteProject ToDteProject( this ShellInterop.IVsHierarchy hierarchy )
		{
			// Returns null when the hierarchy is null, the call fails, or the extension object is
			// not a DTE project.
			return GetProperty<EnvDteProject>(hierarchy, ShellInterop.__VSHPROPID.VSHPROPID_ExtObject);
		}

		private static string GetCanonicalName( this ShellInterop.IVsHierarchy hierarchy )
		{
			// The HRESULT from the call is not checked, so the name may be null on failure.
			if (hierarchy != null) {
				hierarchy.GetCanonicalName(VSConstants.VSITEMID_ROOT, out var name);
				return name;
			}

			return null;
		}

		/// <summary>
		/// Only reads the root item; failures are traced and turned into null, never thrown.
		/// </summary>
		private static T GetProperty<T>( this ShellInterop.IVsHierarchy hierarchy, ShellInterop.__VSHPROPID propertyId ) where T : class
		{
			if ( hierarchy == null )
				return null;

			try {
				int hr = hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int) propertyId, out object value);

				// Any non-negative HRESULT counts as success, including S_FALSE.
				if ( hr >= 0 ) {
					return value as T;
				}

				// The canonical name is only looked up for the trace message.
				TraceUtility.TraceInformation("GetProperty({0}) for {1} failed. Result code: 0x{2:x}", propertyId, GetCanonicalName(hierarchy), hr);
				return null;
			} catch ( Exception ex ) {
				TraceUtility.TraceInformation(ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// Gets the list of all hierarchies in the solution
		/// </summary>
		/// <param name="solution"></param>
		/// <returns></returns>
		public static IEnumerable<ShellInterop.IVsHierarchy> GetAllProjects( this ShellInterop.IVsSolution solution )
		{
			// An empty GUID together with the all-projects flag asks for every project regardless
			// of type.
			var emptyGuid = Guid.Empty;
			// Runs on the first enumeration, not when the method is called, because the method is
			// an iterator; a failing HRESULT throws then.
			ExceptionHandler.ThrowOnFailure(solution.GetProjectEnum((uint) ShellInterop.__VSENUMPROJFLAGS.EPF_ALLPROJECTS, ref emptyGuid, out ShellInterop.IEnumHierarchies enumerator ), "IVsSolution.GetProjectEnum");

			foreach ( ShellInterop.IVsHierarchy i in ComUtilities.EnumerableFrom(enumerator) ) {
				yield return i;
			}
		}

		/// <summary>
		/// Gets the active solution configuration from a given <see cref="ConfigurationManager"/>.
		/// If an exception is catched, null is returned.
		/// </summary>
		/// <param name="configurationManager"> The <see cref="ConfigurationManager"/>.</param>
		/// <returns> The active solution configuration of the project.</returns>
		public static Configuration GetActiveConfigurationSafe( this ConfigurationManager configurationManager )
		{
			Configuration result;
			// Reading the active configuration can throw, for example while no solution is loaded;
			// that case returns null.
			try {
				result = configurationManager.ActiveConfiguration;
			} catch (Exception e) {
				TraceUtility.TraceInformation("Unable to get active DTE solution configuration: {0}", e);
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Gets whether a kind of a project is on the list of supported kinds
		/// </summary>
		/// <param name="project"></param>
		/// <returns></returns>
		public static bool IsSupportedProjectKind( this Project project )
		{
			// A null project or one whose kind cannot be read is reported as unsupported.
			string kind = project.GetKindSafe();
			if (kind == null) return false;

			return _supportedProjects.Contains(kind);
		}
	}
}
