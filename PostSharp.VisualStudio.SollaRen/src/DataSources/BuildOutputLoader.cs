/*
 * Loads and unloads per-project aspect symbol data from a ".pssym" file next to the project's
 * output and stores the parsed result on the project's aspect database. As an actor, its calls are
 * queued through its own dispatcher. LoadAsync first clears earlier data through UnloadCore, then
 * parses with a shared NameTable, which CleanUpAsync replaces.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;

namespace PostSharp.VisualStudio.SollaRen.DataSources
{
    [Actor]
    class BuildOutputLoader : ActorDispatcher, IBuildOutputLoader
    {
        /// <summary>
        /// Shared by every parse so repeated XML names are stored once across projects.
        /// </summary>
        [Reference]
        private NameTable _nameTable = new NameTable();
        bool IBuildOutputLoader.IsQueueEmpty => base.IsQueueEmpty;

        // We need to declare the event because of PostSharp limitation https://doc.postsharp.net/threading/implementing-idispatcher#add-events
        public event EventHandler<EventArgs> QueueEmpty;

        protected override void OnQueueEmpty()
        {
            this.QueueEmpty?.Invoke( this, EventArgs.Empty );
        }
        public IDispatcher Dispatcher => this;

        public async Task UnloadAsync(IProjectTargetInfo project)
        {
            TraceUtility.TraceInformation( "Unloading symbols for project {0}.", project.Name );
            this.UnloadCore( project );
        }

        public async Task LoadAsync(IProjectTargetInfo project, CancellationToken cancellationToken)
        {
            if( cancellationToken.IsCancellationRequested )
                return;

            try
            {
                // Unloading first means a missing file or a cancellation leaves the project with
                // no aspect info rather than stale data.
                this.UnloadCore( project );
                TraceUtility.TraceInformation( "Loading symbols for project {0}.", project.Name );
                // Example: an output path "bin/App.dll" gives "bin/App.pssym"; a null output path
                // gives null, which the next check catches.
                string pssymPath = Path.ChangeExtension( project.OutputPath, ".pssym" );
                if ( string.IsNullOrEmpty( pssymPath ) || !File.Exists( pssymPath ) )
                {
                    TraceUtility.TraceInformation( "Loading symbols for project {0}: no symbol file found.", project.Name );
                    return;
                }

                project.AspectDb().AspectInfo = XmlSymbolFileParser.Parse( project, pssymPath, this._nameTable, cancellationToken );
                TraceUtility.TraceInformation( "Loading symbols for project {0}: success", project.Name );
            }
            catch ( OperationCanceledException )
            {
                TraceUtility.TraceInformation( "Loading symbols for project {0}: operation canceled", project.Name );
                return;
            }
        }

        private void UnloadCore( IProjectTargetInfo project )
        {
            var aspectDb = project.AspectDb();
           
            aspectDb.Reset();
            
            // The null-conditional covers projects that were never loaded.
            aspectDb.AspectInfo?.Unload();
            aspectDb.AspectInfo = null;
        }


        public async Task CleanUpAsync()
        {
            // Only parses that run after this call use the new table.
            this._nameTable = new NameTable();
        }
    }
}
