using System;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.Services.Navigation;

/// <summary>
/// Opens a source file in the IDE's editor and puts the caret at the location. Lines and columns of a
/// <see cref="FileLocation"/> count from 1.
/// </summary>
[ThreadAffine]
[OwnExport( typeof(IGoToLocationService) )]
internal class GoToLocationService : IGoToLocationService
{
    public void GoToLocation( FileLocation location )
    {
        ThreadHelper.ThrowIfNotOnUIThread();

        VsShellUtilities.OpenDocument( ServiceProvider.GlobalProvider, location.File, Guid.Empty, out _, out _, out _, out IVsTextView view );

        if ( view != null )
        {
            var line = Math.Max( location.Line - 1, 0 );
            var column = Math.Max( location.Column - 1, 0 );
            view.SetCaretPos( line, column );
            view.CenterLines( line, 1 );
        }
    }
}
