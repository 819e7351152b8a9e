/*
 * Publishes an IOwnServiceRepository through a MEF export, with the empty class taking all its
 * behaviour from OwnServiceRepository.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.VS17_0
{
    [Export((typeof(IOwnServiceRepository)))]
    public class Vs17OwnServiceRepository : OwnServiceRepository
    {
    }
}
