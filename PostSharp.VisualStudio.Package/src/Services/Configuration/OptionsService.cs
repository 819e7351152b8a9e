/*
 * Opens a writable "PostSharp" key under Visual Studio's configuration registry root during async
 * initialization, and lets callers erase everything stored beneath it. RegistryKey is assigned
 * only by InitializeRegistryKeyAsync, so ResetAll depends on initialization having finished first.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.Package.Services.Configuration
{
    [Freezable]
    [OwnExport( typeof(IOptionsService) )]
    class OptionsService : AsyncInitializedObject, IOptionsService
    {
        [Import]
        private IServiceProvider? VsServiceProvider { get; set; }


        protected override async Task InitializeAsync(CancellationToken cancellationToken)
        {
            await this.InitializeRegistryKeyAsync( cancellationToken );
        }

        [Child( DisableBehaviorPropagation = true )]
        public RegistryKey? RegistryKey { private set; get; }


        public void ResetAll()
        {
            // Values are deleted before subkeys are removed recursively; the key itself stays, so
            // later writes still work.
            foreach (var s in this.RegistryKey.GetValueNames())
            {
                this.RegistryKey.DeleteValue(s);
            }

            foreach (var s in this.RegistryKey.GetSubKeyNames())
            {
                // throwOnMissingSubKey false keeps the loop going if a listed subkey is already
                // gone.
                this.RegistryKey.DeleteSubKeyTree(s, throwOnMissingSubKey: false);
            }
        }


        private Task InitializeRegistryKeyAsync(CancellationToken cancellationToken)
        {
            var postSharpKey = VSRegistry.RegistryRoot(this.VsServiceProvider, __VsLocalRegistryType.RegType_Configuration, writable: true);

            // OpenSubKey returns null when the subkey does not exist, so CreateSubKey makes it.
            this.RegistryKey = postSharpKey.OpenSubKey( "PostSharp", writable: true ) ?? postSharpKey.CreateSubKey( "PostSharp" );
            // The work is synchronous, so a completed task fulfils the async signature.
            return Task.CompletedTask;
        }
    }
}
