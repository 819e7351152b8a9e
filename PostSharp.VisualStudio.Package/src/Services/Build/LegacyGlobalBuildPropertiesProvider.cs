/*
 * Pushes build properties into MSBuild's global project collection each time a build begins. Once
 * initialized, the shared auto-start service subscribes to the build observer's Began event. On
 * each build start it gathers key/value pairs from every non-null property source and writes them
 * as global properties. Disposing detaches the handler only if initialization ran.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services.Build
{
    [Immutable]
    [AutoExportService( typeof(IAsyncAutoStartService) ), Shared]
    internal sealed class LegacyGlobalBuildPropertiesProvider : AsyncInitializedObject, IAsyncAutoStartService
    {
        [Import]
        private BuildEventsObserver BuildEventsObserver { get; set; }

        [Import]
        [Reference]
        private IReadOnlyList<IBuildPropertiesSource> BuildPropertiesSources { get; set; }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );

            if ( disposing )
            {
                // The handler is attached only in InitializeAsync, so detaching is skipped when
                // initialization never happened.
                if  ( this.IsInitialized )
                {
                    this.BuildEventsObserver.Began -= this.OnBuildEventsObserverBegan;
                }
            }
        }

        /// <summary>
        /// Starting the service just awaits initialization, which is what attaches the build
        /// handler.
        /// </summary>
        Task IAsyncAutoStartService.StartServiceAsync( CancellationToken cancellationToken )
            => this.WhenInitializedAsync( cancellationToken );

        protected override Task InitializeAsync( CancellationToken cancellationToken )
        {
            this.BuildEventsObserver.Began += this.OnBuildEventsObserverBegan;
            return Task.CompletedTask;
        }

        private void OnBuildEventsObserverBegan( object? sender, EventArgs eventArgs )
        {
            // Null sources are skipped, and pairs from all sources are flattened into one array; a
            // key supplied by two sources is set twice, in source order.
            var properties =
                this.BuildPropertiesSources
                .Where( x => x != null )
                .SelectMany( x => x.GetProperties() )
                .ToArray();


            // When no source yields a pair, the global collection is left untouched and only a
            // trace message is written.
            if ( !properties.Any() )
            {
                TraceUtility.TraceInformation( "No build properties found." );
                return;
            }

            this.SetProperties( properties );
        }

        private void SetProperties( KeyValuePair<string, string>[] properties )
        {
           
            // The finally block restores DisableMarkDirty even if a SetGlobalProperty call throws
            // partway through the loop.
            try
            {
                // By default, a change (create, edit, delete) + save of a file will trigger a rebuild of the project containing the file.
                // In order to prevent massive builds, Roslyn can mark the projects as dirty without the code behind having to know about it.
#pragma warning disable CA1416 // Validate platform compatibility
                Microsoft.Build.Evaluation.ProjectCollection.GlobalProjectCollection.DisableMarkDirty = true;
#pragma warning restore CA1416 // Validate platform compatibility


                foreach ( var pair in properties )
                {
                    Microsoft.Build.Evaluation.ProjectCollection.GlobalProjectCollection.SetGlobalProperty( pair.Key, pair.Value );
                }
            }
            finally
            {
                // Return the default behavior.
#pragma warning disable CA1416 // Validate platform compatibility
                Microsoft.Build.Evaluation.ProjectCollection.GlobalProjectCollection.DisableMarkDirty = false;
#pragma warning restore CA1416 // Validate platform compatibility
            }
       
        }
    }
}
