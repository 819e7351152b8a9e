/*
 * Picks which multicast wizard pages to show, based on where the quick action was invoked.
 * GetPartsAsync reads the context kind and, for declarations, the kind of code element, then
 * builds an ordered page list. Every page gets the same controller and the same options model, so
 * choices made on one page are visible to the others.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using System.Collections.Generic;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.SollaRen.View.Multicast
{
    [Immutable]
    internal class MulticastWizardProcess : IWizardProcess
    {
        /// <summary>
        /// Marked as a reference, so the model is not treated as part of this immutable object's
        /// own state.
        /// </summary>
        [Reference]
        private readonly MulticastOptions _model;
        [Reference]
        private readonly QuickActionContext _context;

        public MulticastWizardProcess(MulticastOptions model, QuickActionContext context)
        {
            _model = model;
            _context = context;
        }

        public Task<IWizardPart[]> GetPartsAsync(IWizardController controller)
        {
            var list = new List<IWizardPart>();
            // Any context kind not listed here gives an empty page array.
            switch (_context.ContextKind)
            {
                case QuickActionContextKind.DownloadTab :
                case QuickActionContextKind.Project :
                    list.Add(new MulticastTypePage(controller, _model));
                    list.Add(new MulticastMethodPage(controller, _model));
                    break;
                case QuickActionContextKind.Declaration :
                    // Declarations other than methods or types also give no pages.
                    switch (_context.CodeElement.Kind)
                    {
                        case CodeElementKind.Method :
                            list.Add(new MulticastMethodPage(controller, _model));
                            break;
                    
                        case CodeElementKind.Type :
                            // The namespace page is added only for a dotted full name. For
                            // example, "Acme.Order" gets it and "Order" does not.
                            if (_context.CodeElement.FullName.Contains("."))
                            {
                                list.Add(new MulticastNamespacePage(controller, _model));
                            }
                            list.Add(new MulticastTypePage(controller, _model));
                            list.Add(new MulticastMethodPage(controller, _model));
                            break;
                    }
                    break;
            }
            
            // No work is awaited, so an already-completed task is returned.
            return Task.FromResult(list.ToArray());
        }
    }
}
