/*
 * Keeps string visibility choices as named values under a subkey of the options service's registry
 * key. CreateAsync waits for initialization to open or create that subkey, after which reads and
 * writes go straight to it until disposal releases it.
 */
using Microsoft.Win32;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services {
    [ReaderWriterSynchronized]
    internal partial class VisibilityManager : AsyncInitializedObject {

        private readonly string _registryKeyName;

        [Reference]
        private RegistryKey _registryKey;

        [Import]
        [Reference]
        private IOptionsService OptionsService { get; set; }

        /// <param name="registryKeyName">The subkey of the options key that holds the choices.</param>
        internal VisibilityManager(string registryKeyName) {
            _registryKeyName = registryKeyName;
        }

        public static async ValueTask<VisibilityManager> CreateAsync(string registryKeyName, CancellationToken cancellationToken) {
            VisibilityManager visibilityManager = new(registryKeyName);

            // Returning only after this await means the subkey is already open for callers.
            await visibilityManager.WhenInitializedAsync(cancellationToken);

            return visibilityManager;
        }

        protected override Task InitializeAsync(CancellationToken cancellationToken) {
            // Opened writable so SetVisibility can store values; created when absent.
            _registryKey = OptionsService.RegistryKey.OpenSubKey(_registryKeyName, true) ?? OptionsService.RegistryKey.CreateSubKey(_registryKeyName);
            return Task.CompletedTask;
        }

        public string GetVisibility(string registryKeyName) {
            // Null when the key is not open, the value is absent, or it is not stored as a string.
            return _registryKey?.GetValue(registryKeyName, null) as string;
        }

        public void SetVisibility(string registryKeyName, string visibility) {
            // visibility must be non-null since Equals is called on it; an unchanged value skips
            // the registry write.
            if (visibility.Equals(GetVisibility(registryKeyName)))
                return;

            if (_registryKey is not null)
                _registryKey.SetValue(registryKeyName, visibility);
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);

            _registryKey?.Dispose();
        }
    }
}
