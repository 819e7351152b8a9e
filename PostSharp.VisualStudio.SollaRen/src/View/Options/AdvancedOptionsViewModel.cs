/*
 * Mirrors two advanced options for editing: the constructor takes the editable copy of the
 * options, reloads from it whenever it raises Changed, and Apply writes the edits back and saves.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.SollaRen.View.Options
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public class AdvancedOptionsViewModel
    {
        [Reference] private readonly IAdvancedOptions _advancedOptions;

        public bool DebuggerLogEnabled { get; set; }
        /// <summary>
        /// Holds the delay as text so it can be edited; Apply only takes it if it parses as an int.
        /// </summary>
        public string QuietPeriodAfterBuild { get; set; }

        /// <summary>
        ///     Loads the values from <see cref="IAdvancedOptions" />.
        /// </summary>
        public void LoadProperties()
        {
            DebuggerLogEnabled = _advancedOptions.DebuggerLogEnabled;
            QuietPeriodAfterBuild = _advancedOptions.DelayAfterSymbolFileChanged.ToString();
        }
        /// <summary>
        ///     Writes the values of the <see cref="AdvancedOptionsViewModel" /> back to <see cref="IAdvancedOptions" /> and saves them.
        /// </summary>
        internal void Apply()
        {
            // Text such as "abc" or "" fails to parse, so the stored delay keeps its old value
            // while the debugger flag is still written and saved.
            if (int.TryParse(QuietPeriodAfterBuild, out int quietPeriodAfterBuild))
            {
                _advancedOptions.DelayAfterSymbolFileChanged = quietPeriodAfterBuild;
            }

            _advancedOptions.DebuggerLogEnabled = DebuggerLogEnabled;

            _advancedOptions.Save();
        }
        public AdvancedOptionsViewModel(
            IAdvancedOptions advancedOptions)
        {
            this._advancedOptions = (IAdvancedOptions) advancedOptions.GetEditable();
            // Any Changed event reloads both properties, overwriting edits not yet applied.
            this._advancedOptions.Changed += (_,_) => this.LoadProperties();
            LoadProperties();
        }
    }
}
