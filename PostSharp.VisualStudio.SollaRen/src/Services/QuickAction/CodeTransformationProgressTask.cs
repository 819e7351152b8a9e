/*
 * Wraps a single code enhancer as a progress task whose caption is the enhancer's title. Running
 * it awaits the imported language service and asks that service to apply just this enhancer's code
 * rewrites.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [Immutable]
    internal sealed class CodeTransformationProgressTask : IProgressTask
    {
        public CodeTransformationProgressTask(ICodeEnhancer enhancer)
        {
            this.Enhancer = enhancer;
        }
        
        [Reference]
        public ICodeEnhancer Enhancer { get; }

        /// <summary>
        /// Not set by the constructor; it is supplied through the Import attribute, and
        /// ExecuteAsync awaits its value before use.
        /// </summary>
        [Import]
        private AsyncRef<ILanguageService> LanguageService { get; set; }

        public string Caption => this.Enhancer.Title;

        public bool IsLongRunning => false;

        public async Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            var service = await this.LanguageService.GetValueAsync(cancellationToken);

            // The one-element array means each run applies only this task's enhancer.
            await service.ApplyCodeRewritesAsync(new[] { this.Enhancer }, cancellationToken);
        }
    }
}
