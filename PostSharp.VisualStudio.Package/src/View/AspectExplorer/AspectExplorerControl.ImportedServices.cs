/*
 * Holds the services the aspect explorer control depends on, gathered on a nested object derived
 * from AsyncInitializedObject and marked thread-affine like its enclosing control. Most services
 * are declared as [Import] properties with private setters, so outside code can read them but not
 * replace them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Threading;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    /// <summary>
    /// Interaction logic for AspectExplorerControl.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public sealed partial class AspectExplorerControl : IDisposable
    {
        [ThreadAffine]
        private class ImportedServices : AsyncInitializedObject
        {
            [Import]
            public ILanguageService LanguageService { get; private set; }

            /// <summary>
            /// Declared under a different name from its service interface; callers refer to it as
            /// CodeLocationService.
            /// </summary>
            [Import]
            public IGoToDeclarationService CodeLocationService { get; private set; }

            [Import]
            public IIdeService IdeService { get; private set; }

            [Import]
            public IWorkspaceInfo WorkspaceInfo { get; private set; }

            [Import]
            public IAspectExplorerOptions AspectExplorerOptions { get; private set; }

            [Import]
            public ILicensingService LicensingService { get; private set; }

            /// <summary>
            /// Unlike the imported properties, the logger is built when the object is constructed,
            /// from the backstage service provider, under the name "AspectExplorer", and being
            /// get-only it stays fixed afterwards.
            /// </summary>
            public Metalama.Backstage.Diagnostics.ILogger Logger { get; } =
                Metalama.Backstage.Diagnostics.TracingExtensions.GetLoggerFactory( Metalama.Backstage.Extensibility.BackstageServiceFactory.ServiceProvider ).GetLogger( "AspectExplorer" );
        }
    }
}
