/*
 * Presents debugger options as four bindable flags. The constructor fills them from the editable
 * options object, Apply writes them back and saves, and a Changed event on the source options
 * reloads them. Two flags are stored inverted, so the view can use positive wording.
 */
#pragma warning disable
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
namespace PostSharp.VisualStudio.SollaRen.View.Options
{
    [NotifyPropertyChangedAttribute]
    [ThreadAffine]
    public class DebuggingOptionsViewModel
    {
        [Reference]
        private readonly IDebuggerOptions _debuggingOptions;
        public bool StepIntoAspects { get; set; }
        public bool ShowAspectCodeInCallStack { get; set; }
        public bool IgnoreThreadingAssertions { get; set; }
        public bool DisableDebuggerExtensions { get; set; }
        public void LoadProperties()
        {
            // Inverted, so StepOverAspects true loads as StepIntoAspects false.
            StepIntoAspects = !_debuggingOptions.StepOverAspects;
            ShowAspectCodeInCallStack = !_debuggingOptions.FilterCallStack;
            IgnoreThreadingAssertions = _debuggingOptions.AllowDebuggedProcessInterop;
            DisableDebuggerExtensions = _debuggingOptions.DebuggerExtensionsDisabled;
        }
        public void Apply()
        {
            // These inversions must mirror LoadProperties, or a load-then-apply round trip would
            // flip FilterCallStack and StepOverAspects.
            _debuggingOptions.FilterCallStack = !this.ShowAspectCodeInCallStack;
            _debuggingOptions.StepOverAspects = !this.StepIntoAspects;
            _debuggingOptions.AllowDebuggedProcessInterop = this.IgnoreThreadingAssertions;
            _debuggingOptions.DebuggerExtensionsDisabled = this.DisableDebuggerExtensions;

            _debuggingOptions.Save();
        }
        public DebuggingOptionsViewModel( IDebuggerOptions debuggerOptions )
        {
            debuggerOptions.Changed += (_, _) => LoadProperties();
            _debuggingOptions = (IDebuggerOptions)debuggerOptions.GetEditable();
            
            // Must follow the assignment above, since LoadProperties reads _debuggingOptions.
            LoadProperties();
        }
    }
}
#pragma warning restore
