/*
 * Reads and writes one project's MSBuild properties for a Visual Studio property page, across the
 * configurations the page was opened with. CreateAsync builds the instance: it resolves the
 * solution, collects the IVsCfg objects by display name on the main thread, binds the first one
 * whose hierarchy is an IVsBuildPropertyStorage to its project, then freezes the object. Reads go
 * through Project.ReadAsync and compare explicit values in the project XML per configuration,
 * falling back to evaluated values from the build storage. Writes go through Project.WriteAsync
 * and edit either unconditional properties or a configuration-conditioned property group.
 */
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.View.PropertyPages;

[Freezable]
internal sealed class PropertyStorage : IPropertyStorage
{
    /// <summary>
    /// Holds only the empty name, which the lookup and write methods treat as "unconditional
    /// properties" instead of a configuration.
    /// </summary>
    private static readonly ICollection<string> _configurationIndependentSet = new List<string>( 1 ) { "" };

    /// <summary>
    /// Assigned in CreateAsync; GetProperty and SetProperty throw InvalidOperationException while
    /// it or the MSBuild project is null.
    /// </summary>
    private IVsBuildPropertyStorage _buildStorage;

    [Child( ItemsRelationship = RelationshipKind.Composition )]
    private AdvisableDictionary<string, IVsCfg> _configurations;

    private AsyncRef<IWorkspaceInfo> WorkspaceInfo { get; set; }

    public IProjectInfo Project { get; private set; }

    public static async ValueTask<PropertyStorage> CreateAsync( int configsCount, object[] configs, CancellationToken cancellationToken )
    {
        var propertyStorage = new PropertyStorage();
        var workspaceInfo = await propertyStorage.WorkspaceInfo.GetValueAsync( cancellationToken );
        var solutionInfo = await workspaceInfo.GetSolutionAsync( cancellationToken );

        // Load configurations.
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
        // The dictionary is filled on the main thread after the switch above; entries of configs
        // that are not IVsCfg are skipped, so the count can be below configsCount.
        propertyStorage._configurations = new AdvisableDictionary<string, IVsCfg>( configsCount );

        for ( var i = 0; i < configsCount; i++ )
        {
            var config = configs[i] as IVsCfg;
            if ( config != null )
            {
                config.get_DisplayName( out var name );
                propertyStorage._configurations.Add( name, config );
            }
        }

        // Get the implicit IVsBuildPropertyStorage.
        foreach ( var cfg in propertyStorage._configurations.Values )
        {
            if ( cfg == null )
            {
                continue;
            }

            IVsHierarchy hierarchy = null;

            if ( cfg is IVsBrowseObject browseObject )
            {
                browseObject.GetProjectItem( out hierarchy, out _ );
            }
            else if ( cfg is IVsCfgBrowseObject cfgBrowseObject )
            {
                cfgBrowseObject.GetProjectItem( out hierarchy, out _ );
            }

            // Overwritten on every pass, so the field ends up holding the storage of the
            // configuration that was accepted.
            propertyStorage._buildStorage = hierarchy as IVsBuildPropertyStorage;

            if ( propertyStorage._buildStorage == null )
            {
                continue;
            }
            else
            {
                // The first configuration whose hierarchy yields a build storage decides the
                // project; the method returns from inside this branch, so later configurations are
                // not examined.
                propertyStorage.Project = await solutionInfo.WaitForProjectAsync( new PsProjectId( hierarchy ), cancellationToken );

                if ( propertyStorage.Project == null )
                {
                    throw new AssertionFailedException( "Could not find the current project." );
                }
                else
                {
                    // Freezing comes last, once Project, _buildStorage and _configurations hold
                    // their final values.
                    Post.Cast<PropertyStorage, IFreezable>( propertyStorage ).Freeze();
                    return propertyStorage;
                }
            }
        }

        // Reached when no configuration yields a build storage, including when configsCount is
        // zero.
        throw new AssertionFailedException( "Could not find a IVsBuildPropertyStorage." );
    }

    private ICollection<string> GetConfigurationNameSet( ProjectProperty property ) =>
        property.ConfigurationIndependent
            ? _configurationIndependentSet
            : _configurations.Keys;

    private ProjectPropertyValue GetProperty( Microsoft.Build.Evaluation.Project msbuildProject, ProjectProperty property )
    {
        if ( _buildStorage == null || msbuildProject == null )
        {
            throw new InvalidOperationException();
        }

        var configurationNames = this.GetConfigurationNameSet( property );

        return this.GetProperty( msbuildProject, property, configurationNames );
    }

    /// <summary>
    /// Nulls are skipped, so a configuration without an explicit value never makes the result
    /// Indeterminate. For example, "A", null, "A" gives the explicit value "A", while "A", "B"
    /// returns Indeterminate as soon as "B" is read. If no configuration has an explicit value, the
    /// first non-null evaluated value is returned with Default status.
    /// </summary>
    private ProjectPropertyValue GetProperty( Microsoft.Build.Evaluation.Project msbuildProject, ProjectProperty property, ICollection<string> configurationNames )
    {
        // Find explicitly set properties per configuration.        
        var first = true;
        string firstValue = null;

        foreach ( var configurationName in configurationNames )
        {
            var value = this.GetMsBuildPropertyValue( msbuildProject, property, configurationName );
            if ( value != null )
            {
                if ( !first && !Equals( value, firstValue ) )
                {
                    // property values are different
                    return new ProjectPropertyValue( ProjectPropertyStatus.Indeterminate, null );
                }

                firstValue = value;
                first = false;
            }
        }

        if ( !first )
        {
            // We have an explicit value.
            return new ProjectPropertyValue( firstValue );
        }
        else
        {
            foreach ( var configurationName in configurationNames )
            {
                var value = GetEvaluatedPropertyValue( property, configurationName );
                if ( value != null )
                {
                    return new ProjectPropertyValue( ProjectPropertyStatus.Default, value );
                }
            }

            return new ProjectPropertyValue( ProjectPropertyStatus.Default, null );
        }
    }

    private string GetEvaluatedPropertyValue( ProjectProperty property, string configurationName )
    {
        // property.Storage is passed as the storage-type flag that the build property storage
        // expects.
        _buildStorage.GetPropertyValue( property.Name, configurationName, (uint) property.Storage, out var value );

        return value;
    }

    public ValueTask<ProjectPropertyValue> GetPropertyAsync( ProjectProperty property )
    {
        // The MSBuild project is only reached inside the ReadAsync callback; GetProperty is never
        // called directly by outside code.
        return this.Project.ReadAsync( msBuildProject => this.GetProperty( msBuildProject, property ) );
    }

    private void SetMsBuildProperty( Microsoft.Build.Evaluation.Project msbuildProject, ProjectProperty property, string configurationName, string value )
    {
        var found = false;

        // An empty name means the change applies to matching unconditional elements in every
        // unconditional property group, each removed from its own parent.
        if ( string.IsNullOrEmpty( configurationName ) )
        {
            // ToArray takes a snapshot first, because RemoveChild would otherwise change the
            // collection being enumerated.
            foreach ( var element in this.GetMsBuildPropertyCollection( msbuildProject, configurationName ).Where( p => MatchPropertyElement( p, property ) ).ToArray() )
            {
                if ( value == null )
                {
                    element.Parent.RemoveChild( element );
                }
                else
                {
                    element.Value = value;
                    found = true;
                }
            }

            // If the property didn't exist, we need to add it.
            if ( !found && value != null )
            {
                // Without an existing element, Xml.AddProperty decides where the new property goes
                // in the project XML.
                msbuildProject.Xml.AddProperty( property.Name, value );
            }
        }
        else
        {
            // Finds or creates the group before the loop, so the collection fetched next is that
            // group's properties.
            var propertyGroup = GetMsBuildPropertyGroup( msbuildProject, configurationName ) ?? CreateMsBuildPropertyGroup( msbuildProject, configurationName );

            foreach ( var element in this.GetMsBuildPropertyCollection( msbuildProject, configurationName ).Where( p => MatchPropertyElement( p, property ) ).ToArray() )
            {
                if ( value == null )
                {
                    propertyGroup.RemoveChild( element );
                }
                else
                {
                    element.Value = value;
                    found = true;
                }
            }

            // If the property didn't exist, we need to add it.
            if ( !found && value != null )
            {
                propertyGroup.AddProperty( property.Name, value );
            }
        }
    }

    private static bool MatchPropertyElement( ProjectPropertyElement p, ProjectProperty property )
    {
        // Names match case-insensitively, and only elements without their own Condition count, so
        // conditioned definitions are neither read nor edited.
        return string.Equals( p.Name, property.Name, StringComparison.OrdinalIgnoreCase ) && string.IsNullOrEmpty( p.Condition );
    }

    private string GetMsBuildPropertyValue( Microsoft.Build.Evaluation.Project msbuildProject, ProjectProperty property, string configurationName )
    {
        var collection = this.GetMsBuildPropertyCollection( msbuildProject, configurationName );
        string result = null;

        if ( collection != null )
        {
            // The last match is taken because MSBuild lets a later definition override an earlier
            // one.
            var element = collection.LastOrDefault( p => MatchPropertyElement( p, property ) );
            if ( element != null )
            {
                result = element.Value;
            }
        }
        else
        {
            // A configuration without its own property group is treated as having no explicit
            // value rather than as an error.
            TraceUtility.TraceInformation( "Cannot find an MSBuild property group for configuration '{0}'.", configurationName );
        }

        return result;
    }

    private ICollection<ProjectPropertyElement> GetMsBuildPropertyCollection( Microsoft.Build.Evaluation.Project msbuildProject, string configurationName )
    {
        ICollection<ProjectPropertyElement> collection = null;

        if ( string.IsNullOrEmpty( configurationName ) )
        {
            // Only properties whose group has no Condition; properties in conditioned groups are
            // left out.
            collection = msbuildProject.Xml.Properties.Where( p => string.IsNullOrEmpty( p.Parent.Condition ) ).ToList();
        }
        else
        {
            var propertyGroup = GetMsBuildPropertyGroup( msbuildProject, configurationName );

            if ( propertyGroup != null )
            {
                collection = propertyGroup.Properties;
            }
        }

        return collection;
    }

    private static string FormatConfigurationCondition( string configurationName )
    {
        // Spaces are removed from the name, so "Debug | x86" becomes
        // '$(Configuration)|$(Platform)'=='Debug|x86'.
        return "'$(Configuration)|$(Platform)'=='" + configurationName.Replace( " ", "" ) + "'";
    }

    private ProjectPropertyGroupElement GetMsBuildPropertyGroup( Microsoft.Build.Evaluation.Project msbuildProject, string configurationName )
    {
        var condition = FormatConfigurationCondition( configurationName );

        // Group conditions are also compared without spaces and ignoring case, so a hand-written
        // "'$(Configuration)|$(Platform)' == 'debug|X86'" still matches; the first such group
        // wins.
        return msbuildProject.Xml.PropertyGroups.FirstOrDefault( g => g.Condition != null && string.Equals( g.Condition.Replace( " ", "" ), condition, StringComparison.OrdinalIgnoreCase ) );
    }

    private ProjectPropertyGroupElement CreateMsBuildPropertyGroup( Microsoft.Build.Evaluation.Project msbuildProject, string configurationName )
    {
        var group = msbuildProject.Xml.AddPropertyGroup();
        group.Condition = FormatConfigurationCondition( configurationName );

        return group;
    }

    public ValueTask SetPropertyAsync( ProjectProperty property, string value )
    {
        // Edits happen only inside the WriteAsync callback, mirroring how GetPropertyAsync reads.
        return this.Project.WriteAsync( msBuildProject => this.SetProperty( msBuildProject, property, value ) );
    }

    private void SetProperty( Microsoft.Build.Evaluation.Project msbuildProject, ProjectProperty property, string newValue )
    {
        if ( _buildStorage == null || msbuildProject == null )
        {
            throw new InvalidOperationException();
        }

        // An empty or whitespace-only value becomes null, which SetMsBuildProperty treats as
        // "remove the property".
        if ( newValue != null && newValue.Trim().Length == 0 )
        {
            newValue = null;
        }

        var configurationNames = this.GetConfigurationNameSet( property );

        foreach ( var configurationName in configurationNames )
        {
            // The old value is read for this configuration alone, so each configuration whose
            // explicit value differs from newValue is written, one without an explicit value included.
            var oldValue = this.GetMsBuildPropertyValue( msbuildProject, property, configurationName );
            // String inequality is ordinal and null-aware, so a configuration without an explicit
            // value is written whenever newValue is non-null, and one already equal to newValue is
            // left untouched.
            if ( oldValue != newValue )
            {
                this.SetMsBuildProperty( msbuildProject, property, configurationName, newValue );
            }
        }
    }

    /// <summary>
    /// Counts only the configurations kept in CreateAsync, not the raw configsCount passed in.
    /// </summary>
    public bool HasMultipleConfigurations => _configurations.Count > 1;
}
