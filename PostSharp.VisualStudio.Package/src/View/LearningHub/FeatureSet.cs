/*
 * Holds feature names mapped to selected flags, and reads or writes the selection as a
 * comma-separated string of names. FromString resets every flag to false, then sets each listed
 * name to true. ToString joins the names whose flag is true. Each call to SetItem also raises a
 * change notification for AnySelected.
 */
namespace PostSharp.VisualStudio.Package.View.LearningHub {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Threading;

    [ReaderWriterSynchronized]
    public class FeatureSet : AdvisableDictionary<string, bool>, INotifyPropertyChanged {

        public event PropertyChangedEventHandler PropertyChanged;

        protected override void SetItem(string key, bool value, bool oldValue) {
            // The base stores the value first, so AnySelected already reflects the new flag when
            // listeners read it.
            base.SetItem(key, value, oldValue);
            OnPropertyChanged("AnySelected");
        }

        protected FeatureSet(IEnumerable<string> items) {
            foreach (var item in items) {
                this.Add(item, false);
            }
        }

        public virtual void OnPropertyChanged(string propertyName) {
            var handler = this.PropertyChanged;
            if (null != handler) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected virtual void FromString(string s) {
            // The keys are copied to a list first, because assigning through the indexer while
            // enumerating the live key collection could break the enumeration.
            var keys = this.Keys.ToList();
            foreach (var key in keys) {
                this[key] = false;
            }
            if (!string.IsNullOrEmpty(s)) {
                foreach (var item in s.Split(new char[] { ',' })) {
                    // Each entry is trimmed, so the string "a, c" selects the keys "a" and "c".
                    this[item.Trim()] = true;
                }
            }
        }

        public override string ToString() {
            var selection = GetSelectedItems().ToList();
            // Aggregate throws on an empty sequence, so an empty selection returns "" instead.
            if (selection.Any()) {
                return selection.Aggregate((l, r) => l + "," + r);
            } else {
                return "";
            }
        }

        IEnumerable<string> GetSelectedItems() {
            return this.Where(pair => pair.Value).Select(pair => pair.Key);
        }

        public bool AnySelected {
            get {
                return Values.Any(value => value);
            }
        }

        public IDictionary<string, bool> Items {
            get {
                return this;
            }
        }
    }
}
