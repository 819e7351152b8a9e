/*
 * Pairs a project property's value with a status, and provides a text box that loads such a value
 * and reports whether it was edited. SetInitialValue records the starting text, or blanks the box
 * and marks it indeterminate. Non-empty text clears that mark. GetValue then returns
 * Indeterminate, Unmodified (the text equals the recorded start) or Set. Every text change raises
 * ValueChanged.
 */
#nullable enable

using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Windows.Forms;

namespace PostSharp.VisualStudio.Abstractions.View.PropertyPages
{
    public struct ProjectPropertyValue
    {
        public ProjectPropertyValue(string value)
        {
            this.Value = value;
            this.Status = ProjectPropertyStatus.Set;
        }

        /// <summary>
        /// Rejects Set, so a Set status comes only from the single-string constructor.
        /// </summary>
        public ProjectPropertyValue(ProjectPropertyStatus status, string? evaluatedValue = null)
        {
            if (status == ProjectPropertyStatus.Set)
            {
                throw new ArgumentException();
            }

            this.Status = status;
            this.Value = evaluatedValue;
        }

        public string? Value { get; }
        public ProjectPropertyStatus Status { get; }
    }

    [ThreadAffine]
    public class ProjectPropertyTextBox : TextBox, IProjectPropertyControl
    {
        /// <summary>
        /// True after an Indeterminate value is loaded, until non-empty text appears.
        /// </summary>
        private bool _isIndeterminate;
        private string? _initialValue;
        public event EventHandler? ValueChanged;

        [Reference]
        public ProjectProperty ProjectProperty { get; set; } = null!;

        protected override void OnTextChanged(EventArgs e)
        {
            if (!string.IsNullOrEmpty(this.Text))
            {
                // Empty text keeps the mark, so a cleared box still reports Indeterminate.
                this._isIndeterminate = false;
            }
            this.ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetInitialValue(ProjectPropertyValue value, bool hasMultipleConfiguration)
        {
            if (value.Status == ProjectPropertyStatus.Indeterminate)
            {
                this.Text = "";
                this._isIndeterminate = true;
            }
            else
            {
                // A null value becomes "", so an empty box later compares equal and reports
                // Unmodified.
                this.Text = this._initialValue = value.Value ?? "";
                this._isIndeterminate = false;
            }
        }

        public ProjectPropertyValue GetValue()
        {
            if (this._isIndeterminate)
            {
                return new ProjectPropertyValue(ProjectPropertyStatus.Indeterminate);
            }
            else
            {
                // For example, with a start of "abc", the text "abc" gives Unmodified and "abd"
                // gives Set.
                if (string.CompareOrdinal(this.Text, this._initialValue) == 0)
                {
                    return new ProjectPropertyValue(ProjectPropertyStatus.Unmodified, this.Text);
                }
                else
                {
                    return new ProjectPropertyValue(this.Text);
                }
            }
        }
    }
}
