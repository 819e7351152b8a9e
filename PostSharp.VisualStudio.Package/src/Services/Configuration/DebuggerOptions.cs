/*
 * Exposes four boolean debugger settings whose getters and setters all forward to the inherited
 * GetOption and SetOption helpers.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.Services.Configuration
{
    /// <summary>
    /// Synchronized lets only one thread at a time run this object's members.
    /// </summary>
    [Synchronized]
    [OwnExport( typeof(IDebuggerOptions) )]
    internal class DebuggerOptions : Options, IDebuggerOptions
    {
        public bool FilterCallStack
        {
            // No option key is passed, so the base helpers decide which stored setting each
            // property maps to.
            get => this.GetOption<bool>();
            set => this.SetOption( value );
        }

        public bool DebuggerExtensionsDisabled
        {
            get => this.GetOption<bool>();
            set => this.SetOption( value );
        }

        public bool StepOverAspects
        {
            get => this.GetOption<bool>();
            set => this.SetOption( value );
        }

        public bool AllowDebuggedProcessInterop
        {
            get => this.GetOption<bool>();
            set => this.SetOption( value );
        }
    }
}
