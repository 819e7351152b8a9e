using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Language;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    /// <summary>
    /// Abstract contract only: every member here is abstract, so adapter lookup and solution
    /// rewriting come entirely from the concrete service, and initialization follows
    /// AsyncInitializedObject.
    /// </summary>
    public abstract class BaseLanguageService : AsyncInitializedObject, ILanguageService
    {
        /// <summary>
        /// Gets the language adapter to be used if no adapter is found for a language or a declaration.
        /// </summary>
        public abstract LanguageAdapter DefaultLanguageAdapter { get; }

        /// <summary>
        /// Gets the configured language adapter for a given language.
        /// </summary>
        public abstract LanguageAdapter GetLanguageAdapter( string language );

        public abstract ValueTask ApplyCodeRewritesAsync( IEnumerable<ICodeEnhancer> rewriters, CancellationToken cancellationToken );

        /// <summary>
        /// Unlike ApplyCodeRewritesAsync, this returns the rewritten Solution to the caller, so
        /// changes can be previewed before they are applied.
        /// </summary>
        public abstract ValueTask<Solution> TransformSolutionAsync( IEnumerable<ICodeEnhancer> rewriters, CancellationToken cancellationToken );

        #region Methods

        /// <summary>
        /// Same lookup as the language overload, but keyed by a declaration.
        /// </summary>
        public abstract LanguageAdapter GetLanguageAdapter( DeclarationInfo declaration );

        /// <summary>
        /// Picks the adapter for a whole project.
        /// </summary>
        public abstract LanguageAdapter GetLanguageAdapter( IProjectInfo project );

        #endregion
    }
}
