using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Abstractions.View.PropertyPages;

/// <summary>
/// Where a project property is stored; the values are those of the IDE's persist storage types.
/// </summary>
public enum ProjectPropertyStorage
{
    ProjectFile = 1,
    UserFile = 2
}

/// <summary>
/// Whether a property value was set in the page, kept, or differs between configurations.
/// </summary>
public enum ProjectPropertyStatus
{
    Default,
    Unmodified,
    Set,
    Indeterminate
}

/// <summary>
/// An MSBuild property that a property page edits.
/// </summary>
public sealed class ProjectProperty
{
    public ProjectProperty( string name, ProjectPropertyStorage storage, bool configurationIndependent = false )
    {
        this.Name = name;
        this.Storage = storage;
        this.ConfigurationIndependent = configurationIndependent;
    }

    public string Name { get; }

    public ProjectPropertyStorage Storage { get; }

    public bool ConfigurationIndependent { get; }
}

/// <summary>
/// A control of a property pane that edits one project property.
/// </summary>
public interface IProjectPropertyControl
{
    event EventHandler? ValueChanged;

    ProjectProperty ProjectProperty { get; set; }

    void SetInitialValue( ProjectPropertyValue value, bool hasMultipleConfiguration );

    ProjectPropertyValue GetValue();
}

/// <summary>
/// Reads and writes the properties of the project whose property pages are open.
/// </summary>
public interface IPropertyStorage
{
    IProjectInfo Project { get; }

    bool HasMultipleConfigurations { get; }

    ValueTask<ProjectPropertyValue> GetPropertyAsync( ProjectProperty property );

    ValueTask SetPropertyAsync( ProjectProperty property, string value );
}

/// <summary>
/// The content of a project property page: loads its property controls from the storage, tells when
/// one changes, and saves the values that were set.
/// </summary>
public class PropertyPane : UserControl
{
    public event EventHandler? PropertiesChanged;

    public int HelpContext { get; protected set; }

    public string? HelpFile { get; protected set; }

    public virtual string? Title => this.Text;

    private IEnumerable<IProjectPropertyControl> GetPropertyControls( Control parent )
    {
        foreach ( Control child in parent.Controls )
        {
            if ( child is IProjectPropertyControl propertyControl )
            {
                yield return propertyControl;
            }

            foreach ( var descendant in this.GetPropertyControls( child ) )
            {
                yield return descendant;
            }
        }
    }

    public virtual async ValueTask LoadPropertiesAsync( IPropertyStorage propertyStorage )
    {
        foreach ( var control in this.GetPropertyControls( this ) )
        {
            control.ValueChanged -= this.OnControlValueChanged;
            control.SetInitialValue( await propertyStorage.GetPropertyAsync( control.ProjectProperty ), propertyStorage.HasMultipleConfigurations );
            control.ValueChanged += this.OnControlValueChanged;
        }
    }

    public virtual async ValueTask SavePropertiesAsync( IPropertyStorage propertyStorage )
    {
        foreach ( var control in this.GetPropertyControls( this ) )
        {
            var value = control.GetValue();

            if ( value.Status == ProjectPropertyStatus.Set )
            {
                await propertyStorage.SetPropertyAsync( control.ProjectProperty, value.Value! );
            }
        }
    }

    private void OnControlValueChanged( object? sender, EventArgs e ) => this.PropertiesChanged?.Invoke( this, EventArgs.Empty );
}
