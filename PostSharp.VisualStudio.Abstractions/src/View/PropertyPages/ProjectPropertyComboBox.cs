/*
 * A drop-down bound to one project property. String items written as "name|value" become
 * name/value pairs. SetInitialValue selects the entry for the loaded value and records its index,
 * and GetValue reports the selection back as indeterminate, unmodified or changed. A blank
 * placeholder stands in when configurations disagree, and a default value relabels the first
 * entry. Every selection change raises ValueChanged.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Abstractions.View.PropertyPages;

[ThreadAffine]
public class ProjectPropertyComboBox : ComboBox, IProjectPropertyControl
{
    private const string defaultConfigurationDisplayPrefix = "Default (";

    [Reference]
    public ProjectProperty ProjectProperty { get; set; }

    /// <summary>
    /// One shared placeholder instance, recognised by reference, so every box can detect and remove
    /// the same object.
    /// </summary>
    private static readonly Item _indeterminateItem;
    private bool _hasMultipleConfiguration;
    private int _initialItemIndex;

    static ProjectPropertyComboBox()
    {
        _indeterminateItem = new Item("", "");
    }

    public ProjectPropertyComboBox()
    {
        // -1 matches no real index, so GetValue cannot report Unmodified before SetInitialValue
        // has run.
        _initialItemIndex = -1;
        this.DropDownStyle = ComboBoxStyle.DropDownList;
    }

    public event EventHandler ValueChanged;

    private void TransformItems()
    {
        for (var i = 0; i < this.Items.Count; i++)
        {
            var item = this.Items[i] as string;
            if (item != null)
            {
                // For example "Enabled|true" gives name "Enabled" and value "true", while "Auto"
                // gets value "Auto"; items already converted are not strings and are left as they
                // are.
                var parts = item.Split('|');
                var name = parts[0];
                var value = parts.Length > 1 ? parts[1] : name;
                this.Items[i] = new Item(name, value);
            }
        }
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        this.ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetInitialValue(ProjectPropertyValue value, bool hasMultipleConfiguration)
    {
        this.TransformItems();
        // Drops a placeholder left by an earlier call; this indexing needs at least one item in
        // the list.
        if (Items[0] == _indeterminateItem)
        {
            Items.RemoveAt(0);
        }

        this._hasMultipleConfiguration = hasMultipleConfiguration;

        if (this._hasMultipleConfiguration && value.Status == ProjectPropertyStatus.Indeterminate)
        {
            // Insert a fake item in the drop down, because it's empty by default.
            this.Items.Insert(0, _indeterminateItem);
            SelectedIndex = 0;
        }
        else if (value.Status == ProjectPropertyStatus.Default)
        {
            // Search the custom configuration that is the current value, to compute the prefix text.
            var custom = this.FindItem(value.Value);

            // Display the value of the custom configuration.
            var item = (Item)Items[0];
            if (custom != null && item != null)
            {
                // For a matching entry named "Enabled" the first item becomes "Default (Enabled)"
                // with an empty value.
                item = new Item(defaultConfigurationDisplayPrefix + custom.Name + ")", "");
                Items[0] = item;
                SelectedIndex = 0;
                this.Refresh();
            }
            else
            {
                SelectedIndex = 0;
            }
        }
        else
        {
            this.SelectedItem = this.FindItem(value.Value);
        }

        // Captured after the selection is made, so GetValue can tell whether the user moved away
        // from it.
        this._initialItemIndex = SelectedIndex;
    }

    private Item FindItem(string value)
    {
        // Returns null when nothing matches and throws if two items share the value.
        return Items.Cast<Item>().SingleOrDefault(i => string.Equals(i.Value, value));
    }

    ProjectPropertyValue IProjectPropertyControl.GetValue()
    {
        Item item = (Item)SelectedItem;
        if (item == null || ReferenceEquals(item, _indeterminateItem))
        {
            return new ProjectPropertyValue(ProjectPropertyStatus.Indeterminate, null);
        }

        // Returning to the initial index counts as unmodified even after intermediate changes.
        if (SelectedIndex == _initialItemIndex)
        {
            return new ProjectPropertyValue(ProjectPropertyStatus.Unmodified, item.Value);
        }

        return new ProjectPropertyValue(item.Value);
    }

    [Immutable]
    private class Item
    {
        public string Name { get; }

        public string Value { get; }

        public Item(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
