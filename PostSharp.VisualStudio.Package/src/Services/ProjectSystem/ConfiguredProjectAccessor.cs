/*
 * Binds one MSBuild project description and a set of build properties to a project accessor, so
 * callers can run read or write delegates against a Project without passing the configuration each
 * time. Adding a property yields a new instance instead of changing this one.
 */
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    [Immutable]
    public sealed class ConfiguredProjectAccessor( MsBuildProjectInfo msBuildProjectInfo, IProjectAccessor projectAccessor, ImmutableDictionary<string, string> buildProperties ) 
    {
        [Reference]
        private readonly ImmutableDictionary<string, string> _buildProperties = buildProperties;

        /// <summary>
        /// ImmutableDictionary.Add throws ArgumentException if the name is already present with a
        /// different value, so this cannot override an existing property.
        /// </summary>
        public ConfiguredProjectAccessor WithAdditionalProperty(string additionalBuildPropertyName, string additionalBuildPropertyValue)
        => new(
                msBuildProjectInfo,
                projectAccessor,
                _buildProperties.Add(additionalBuildPropertyName, additionalBuildPropertyValue));

        /// <summary>
        /// A non-null configuration replaces the stored properties entirely rather than merging
        /// with them, so passing an empty dictionary drops every stored property.
        /// </summary>
        public ValueTask<T> ExecuteReadAsync<T>( Func<Project, T> readFunction,
                                                 ImmutableDictionary<string, string>? configuration = null )
        => projectAccessor.ExecuteReadAsync( msBuildProjectInfo, configuration ?? _buildProperties, readFunction ); 
        public ValueTask ExecuteWriteAsync( Action<Project> writeAction, 
                                            ImmutableDictionary<string, string>? configuration = null )
        => projectAccessor.ExecuteWriteAsync( msBuildProjectInfo, configuration ?? _buildProperties, writeAction );
    }
}
