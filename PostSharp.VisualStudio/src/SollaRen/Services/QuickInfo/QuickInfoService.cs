/*
 * Opens a file in the Visual Studio editor, brings it to the front and places the caret at a given
 * line and column, using the injected DTE automation object.
 */
#pragma warning disable 0436

using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.SollaRen.Services.QuickInfo;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickInfo
{
    [ThreadAffine]
    [HasOnInstanceConstructed]
    internal class QuickInfoService : AsyncInitializedObject, IQuickInfoService
    {
        [Import]
        [Reference] private DTE Dte { get; set; }

        public void NavigateTo( FileLocation fileLocation )
        {
            // "Auto" lets the IDE choose the view; false opens the file writable.
            Document doc = this.Dte.Documents.Open( fileLocation.File, "Auto", false );

            // MoveTo with false moves the caret without extending a selection.
            doc.Activate();

            ((TextSelection) doc.Selection).MoveTo( fileLocation.Line, fileLocation.Column, false );
        }
    }
}
