/*
 * Exports an empty subclass of OwnServiceRepository to MEF as the IOwnServiceRepository
 * implementation for this assembly.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.VS16_0.DependencyInjection
{
    [Export( typeof( IOwnServiceRepository ) )]
    public class Vs16OwnServiceRepository : OwnServiceRepository
    {
    }
}
