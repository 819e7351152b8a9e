/*
 * Tracks a project's weaving symbol file, which is the build output path with its extension
 * changed to ".pssym", and tells a build output loader to load or unload that project's symbols.
 * Refresh works out the file path and keeps one FileSystemWatcher pointed at it. Any change,
 * delete or rename of the file raises Dirty. LoadAsync checks the MSBuild project for PostSharp
 * imports and checks that the file is present, then either unloads or queues a load when the file
 * was written after the last load. Refresh must set the path first, or LoadAsync finds no path and
 * unloads.
 */
#pragma warning disable
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using System.IO;
using PostSharp.Settings;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Threading;
using System;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.DataSources
{
    [SafeForIntrospection]
    [Synchronized]
    internal class ProjectTargetWatcher : IProjectWatcher
    {
        const string _symbolFileExtension = ".pssym";

        /// <summary>
        /// Last write time of the symbol file that was last queued for loading; MinValue makes any
        /// existing file count as newer, so the next LoadAsync loads it.
        /// </summary>
        DateTime _symbolFileTimestamp = DateTime.MinValue;
        [Child( DisableBehaviorPropagation = true )]
        FileSystemWatcher _fileWatcher;

        [Reference]
        readonly IBuildOutputLoader _buildOutputLoader;
        /// <summary>
        /// Full path of the symbol file, or null when the output path is unknown or the file is
        /// missing; ScheduleLoadAsync unloads while it is null or empty.
        /// </summary>
        string _symbolFilePath;
        [Parent]
        private readonly IProjectTargetInfo _project;

        [Child( DisableBehaviorPropagation = true )]
        CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Set while a load may be pending or done, so Unload calls UnloadAsync at most once per
        /// load.
        /// </summary>
        bool _possiblyLoaded;

        public event EventHandler Dirty;

        public ProjectTargetWatcher( [Required] IProjectTargetInfo project, [Required] IBuildOutputLoader buildOutputLoader )
        {
            this._buildOutputLoader = buildOutputLoader;
            this._project = project;
            // Starting as true makes the first Unload call UnloadAsync even if no load was queued
            // here.
            this._possiblyLoaded = true;
        }

        void OnFileChanged( object sender, FileSystemEventArgs e )
        {
            TraceUtility.TraceInformation( "{0} has been {1}", e.Name, e.ChangeType );
            // FileSystemWatcher raises its events on thread-pool threads, so Dirty handlers can
            // run on any thread.
            this.Dirty?.Invoke( this, EventArgs.Empty );
        }

        private void RefreshSymbolPaths()
        {
            if ( this._project.OutputPath == null )
            {
                TraceUtility.TraceInformation( "Cannot update symbol path for {0}: this.project.OutputPath is null.", this._project.Name );
                _symbolFilePath = null;
                return;
            }

            // For example, an output path of bin\Debug\App.dll gives bin\Debug\App.pssym.
            string symbolFilePath = Path.ChangeExtension( _project.OutputPath, _symbolFileExtension );
            TraceUtility.TraceInformation( "Symbol file path: {0}.", symbolFilePath );

            // When the file is missing, the watcher is dropped, so no events arrive until a later
            // Refresh finds the file.
            if ( !File.Exists( symbolFilePath ) )
            {
                TraceUtility.TraceInformation( "The symbol file {0} does not exist.", symbolFilePath );
                _symbolFilePath = null;
                if ( _fileWatcher != null )
                {
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }

                return;
            }

            if ( _symbolFilePath == symbolFilePath && _fileWatcher != null )
            {
                // The new symbol file path is identical with the old path, and the file watcher already exists.
                TraceUtility.TraceInformation( "No need to update the FileWatcher for symbol file {0}.", symbolFilePath );
                // Returning here keeps the stored timestamp, so an unchanged file is not loaded
                // again.
                return;
            }

            _symbolFilePath = Path.GetFullPath( symbolFilePath );
            // A new path resets the timestamp, so the next LoadAsync loads the new file even if it
            // is older than the previous one.
            this._symbolFileTimestamp = DateTime.MinValue;

            if ( _fileWatcher != null )
            {
                // An existing watcher is pointed at the new directory and file name instead of
                // being created again.
                _fileWatcher.Path = Path.GetDirectoryName( _symbolFilePath );
                _fileWatcher.Filter = Path.GetFileName( _symbolFilePath );
            }
            else
            {
                this._fileWatcher = new FileSystemWatcher( Path.GetDirectoryName( _symbolFilePath ), Path.GetFileName( _symbolFilePath ) )
                {
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };
                // All three events go to the same handler, which only raises Dirty.
                this._fileWatcher.Changed += this.OnFileChanged;
                this._fileWatcher.Deleted += this.OnFileChanged;
                this._fileWatcher.Renamed += this.OnFileChanged;
            }
        }

        void IProjectWatcher.Refresh()
        {
            this.RefreshSymbolPaths();
        }

        void Unload()
        {
            // Any pending load is cancelled first; the UnloadAsync task below is not awaited.
            this.CancelPreviousLoad();

            if ( this._possiblyLoaded )
            {
                TraceUtility.TraceInformation( "Cancel loading for project {0}.", this._project.Name );
                this._buildOutputLoader.UnloadAsync( this._project );
                this._possiblyLoaded = false;
            }
        }

        async Task ScheduleLoadAsync()
        {
            try
            {
                // If PostSharp is no more used, the current symbol file is no more usable. We don't check whether the 
                // the analysis actually failed and the symbol file actually exists after we fixed it because 
                // the same bug might not exist after we reload the symbol file.
                TraceUtility.TraceInformation( "Checking symbols for project {0}.", _project.Name );
                if ( string.IsNullOrEmpty( this._symbolFilePath ) )
                {
                    TraceUtility.TraceWarning( "Cannot load symbols for project {0}: symbol file path not set.", _project.Name );
                    this.Unload();
                    return;
                }


                // The || operator short-circuits, so the symbol file is only checked when the
                // project imports PostSharp and does not skip it.
                if ( await this.IsPostSharpUnavailableAsync() || this.IsWeavingSymbolFileUnavailable() )
                {
                    this.Unload();
                }
                else
                {
                    // When the symbol file is updated, load it again. The symbol file is usable even in case of analysis errors.
                    var symbolFileInfo = new FileInfo( this._symbolFilePath );
                    // Example: the stored value is MinValue and the file was written at 10:00, so
                    // the load is queued and 10:00 is stored; a later call that sees the same
                    // 10:00 only logs that the data is up to date.
                    if ( this._symbolFileTimestamp < symbolFileInfo.LastWriteTime )
                    {
                        this._symbolFileTimestamp = symbolFileInfo.LastWriteTime;
                        // Cancelling the old source before creating a new one means only the
                        // newest load keeps a live token.
                        this.CancelPreviousLoad();
                        this._cancellationTokenSource = new CancellationTokenSource();
                        this._possiblyLoaded = true;

                        TraceUtility.TraceInformation( "Enqueuing loading for project {0}.", this._project.Name );

                        // The load task is not awaited, so ScheduleLoadAsync completes once the
                        // load is queued.
                        this._buildOutputLoader.LoadAsync( this._project, this._cancellationTokenSource.Token );
                    }
                    else
                    {
                        TraceUtility.TraceInformation( "We still have up-to-date information for project {0} (we have {1}, they have {2})", this._project.Name, this._symbolFileTimestamp, symbolFileInfo.LastWriteTime );
                    }

                }
            }
            catch ( ObjectDisposedException e )
            {
                // An ObjectDisposedException from any step above is only traced, so the returned
                // task still completes normally.
                TraceUtility.TraceInformation( "ScheduleLoadAsync: {0}", e );
            }
        }

        Task IProjectWatcher.LoadAsync( CancellationToken cancellationToken )
        {
            // The caller's token is not used; cancellation goes through the internal token source.
            return this.ScheduleLoadAsync();
        }


        private void CancelPreviousLoad()
        {
            if ( this._cancellationTokenSource != null )
            {
                this._cancellationTokenSource.Cancel();
                this._cancellationTokenSource = null;
            }

        }

        bool IsWeavingSymbolFileUnavailable()
        {
            string symbolFilePath = this._symbolFilePath;
            // The file is checked again here because it may have been deleted after Refresh stored
            // the path.
            if ( !File.Exists( symbolFilePath ) )
            {
                TraceUtility.TraceInformation( "Symbol file '{0}' not found.", symbolFilePath );
                // if the symbol file does not exist we show empty symbols, unless ResultsFlags.FailOnMissingSymbols is set and PostSharp displays an error
                return true;
            }

            return false;
        }

        private ValueTask<bool> IsPostSharpUnavailableAsync()
        {
            // The check runs through the project's ExecuteReadAsync, which passes it the MSBuild
            // project.
            return this._project.ExecuteReadAsync( this.IsPostSharpUnavailable );
        }

        private bool IsPostSharpUnavailable( Microsoft.Build.Evaluation.Project msBuildProject )
        {
            // Finding any one of the three import properties counts as PostSharp being present.
            if ( msBuildProject.GetProperty( "PostSharp21Imported" ) == null &&
                 msBuildProject.GetProperty( "PostSharp20Imported" ) == null &&
                 msBuildProject.GetProperty( "PostSharp30Imported" ) == null )
            {
                TraceUtility.TraceInformation( "No PostSharp version detected." );
                return true;
            }

            // GetPropertyValue returns an empty string for an undefined property, so an unset
            // SkipPostSharp means PostSharp is in use; "true" in any letter case skips it.
            if ( msBuildProject.GetPropertyValue( "SkipPostSharp" ).Equals( "True", StringComparison.OrdinalIgnoreCase ) )
            {
                TraceUtility.TraceInformation( "SkipPostSharp is true, PostSharp is not used for project {0}.", this._project.Name );
                return true;
            }

            return false;
        }


        public void Dispose()
        {
            // Dispose cancels a pending load and stops the watcher, but does not call UnloadAsync.
            this.CancelPreviousLoad();
            this._fileWatcher?.Dispose();
        }
    }
}
