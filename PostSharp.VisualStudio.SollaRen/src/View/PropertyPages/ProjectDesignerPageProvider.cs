/*
 * Supplies the Visual Studio project designer, for C# and Visual Basic projects, with one property
 * page whose metadata is built once and returned by every GetPagesAsync call.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Composition;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.VS.Properties;

namespace PostSharp.VisualStudio.SollaRen.View.PropertyPages
{
	[Export( typeof( IVsProjectDesignerPageProvider ) )]
	[AppliesTo( "CSharp | VB" )]
	class ProjectDesignerPageProvider : IVsProjectDesignerPageProvider
	{
		private static readonly MainPropertyPageMetadata _mainPropertyPageMetadata;


		static ProjectDesignerPageProvider()
		{
			_mainPropertyPageMetadata = new MainPropertyPageMetadata();
			// The static constructor runs before any instance member, so this module call
			// completes before the first page request.
			SollaRenModule.EnsureInitialized();
		}

		#region IVsProjectDesignerPageProvider Members

		public async Task<IReadOnlyCollection<IPageMetadata>> GetPagesAsync()
		{
			return await this.GetPagesAsyncCore();
		}

		private Task<IReadOnlyCollection<IPageMetadata>> GetPagesAsyncCore()
		{
			// Returns an already completed task holding a one-element immutable array that shares
			// the same metadata object on each call.
			return Task.FromResult<IReadOnlyCollection<IPageMetadata>>(ImmutableArray.Create<MainPropertyPageMetadata>(_mainPropertyPageMetadata));
		}

		#endregion
	}
}
