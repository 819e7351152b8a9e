using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.Abstractions.Services
{
    /// <summary>
    /// A command that shows the code an aspect transformation produced.
    /// </summary>
    public interface ITransformationCommand
    {
        DeclarationInfo TransformedDeclaration { get; }

        /// <summary>Identifies the command: two commands with the same key do the same thing.</summary>
        string Key { get; }

        string Description { get; }

        Task ExecuteAsync();
    }
}
