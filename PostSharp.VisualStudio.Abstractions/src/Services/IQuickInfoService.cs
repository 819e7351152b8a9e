/*
 * Declares a service contract that adds one navigation method, taking a FileLocation, to two
 * inherited service interfaces.
 */
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.Abstractions.Services
{
    public interface IQuickInfoService : IThreadAffineService, IAsyncInitializedService
    {
        void NavigateTo(FileLocation fileLocation );
    }
}
