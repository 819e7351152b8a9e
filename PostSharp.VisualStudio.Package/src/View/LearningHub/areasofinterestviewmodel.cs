/*
 * Exposes the learning-hub areas of interest as a set of named flags and keeps it in step with the
 * options both ways. Changing a flag writes the serialized set back through an editable copy of
 * the options. An options change event reloads the set. While a reload runs, a guard flag makes
 * saves and property notifications do nothing.
 */
using System;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Package.Services.Configuration;

namespace PostSharp.VisualStudio.Package.View.LearningHub
{
    [ReaderWriterSynchronized]
    public sealed class AreasOfInterestViewModel : FeatureSet
    {
        /// <summary>
        /// Set only while FromString runs; Save and OnPropertyChanged check it.
        /// </summary>
        bool _fromStringExecuting;
        private readonly ILearningHubOptions _options;

        public ILearningHubOptions Options => _options;

        /// <summary>
        /// The areas stored in the options, kept in step with them.
        /// </summary>
        public AreasOfInterestViewModel( ILearningHubOptions options ) : base( Array.Empty<string>() )
        {
            _options = options;
            this.FromString( options.AreasOfInterest );
            options.Changed += this.OnOptionsChanged;
        }

        protected override void SetItem(string key, bool value, bool oldValue)
        {
            base.SetItem(key, value, oldValue);

            // Only a real change is written, so assigning the same value saves nothing.
            if (value != oldValue) Save();
        }

        protected override void FromString(string s)
        {
            _fromStringExecuting = true;
            // "Using" is forced on after each load, inside the guard, so this does not trigger a
            // save.
            try { base.FromString(s);  base["Using"] = true;}
            finally {  _fromStringExecuting = false; }
            // Raised after the guard clears, giving one notification for the whole reload.
            OnPropertyChanged("AnySelected");
        }

        public override void OnPropertyChanged(string propertyName)
        {
            if (! _fromStringExecuting) base.OnPropertyChanged(propertyName);
        }

        private void Save()
        {
            if (! _fromStringExecuting)
            {
                // The shared options are not written directly; the editable copy gets the new
                // string and is then saved.
                var options = (ILearningHubOptions)_options.GetEditable();
                options.AreasOfInterest = this.ToString();
                options.Save();
            }

        }
       
        private void OnOptionsChanged(object sender, EventArgs e)
        {
            this.FromString(_options.AreasOfInterest);
        }
    }
}
