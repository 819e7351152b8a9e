using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;
using PostSharp.VisualStudio.SollaRen.Model.CodeLens;

namespace PostSharp.VisualStudio.SollaRen.Services.Language
{
    /// <summary>
    /// Finds the enhanced declarations of the source code, for the markers, the tooltips and CodeLens.
    /// </summary>
    internal interface ICodeParsingService
    {
        /// <summary>Raised when the enhanced declarations may have changed.</summary>
        event EventHandler? Changed;

        Task<ICollection<EnhancedCodeElement>?> GetEnhancedCodeElementsAsync( IWpfTextView view, CancellationToken cancellationToken );

        Task<CodeLensDataPointInfo?> GetCodeLensDataPointInfoAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken );
    }
}
