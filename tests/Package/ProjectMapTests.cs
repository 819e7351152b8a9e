/*
 * Checks two parts of the project system. ProjectMapAggregator pairs a project of the IDE's code
 * model with the Roslyn projects that share its file path. PsSolutionInfo.WaitForProjectAsync
 * completes when the awaited project is added, or faults when the solution is disposed. The
 * aggregator is driven through its three interfaces: IDE project events, Roslyn project events,
 * and reading the maps. FakeDteProject supplies only the members the map reads.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.Services.Build;
using PostSharp.VisualStudio.Package.Services.ProjectSystem;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Package;

public class ProjectMapTests
{
    /// <summary>A project of the IDE's code model, as far as the map reads it.</summary>
    private sealed class FakeDteProject : EnvDTE.Project
    {
        /// <summary>
        /// Name, FullName and UniqueName all derive from this file name. Members that throw
        /// NotSupportedException fail the test if the code under test ever reads them.
        /// </summary>
        public FakeDteProject( string fileName, string kind )
        {
            this.FileName = fileName;
            this.Kind = kind;
        }

        public string Name { get => System.IO.Path.GetFileNameWithoutExtension( this.FileName ); set => throw new NotSupportedException(); }

        public string FileName { get; }

        public string FullName => this.FileName;

        public string Kind { get; }

        /// <summary>
        /// Unlike the other unused members this returns null instead of throwing, so reading it
        /// does not fail a test.
        /// </summary>
        public ConfigurationManager ConfigurationManager => null!;

        public bool IsDirty { get => false; set => throw new NotSupportedException(); }

        public Projects Collection => throw new NotSupportedException();

        public void SaveAs( string NewFileName ) => throw new NotSupportedException();

        public DTE DTE => throw new NotSupportedException();

        public ProjectItems ProjectItems => throw new NotSupportedException();

        public Properties Properties => throw new NotSupportedException();

        public string UniqueName => this.FileName;

        public object Object => throw new NotSupportedException();

        public object get_Extender( string ExtenderName ) => throw new NotSupportedException();

        public object ExtenderNames => throw new NotSupportedException();

        public string ExtenderCATID => throw new NotSupportedException();

        public bool Saved { get => true; set => throw new NotSupportedException(); }

        public Globals Globals => throw new NotSupportedException();

        public void Save( string FileName = "" ) => throw new NotSupportedException();

        public ProjectItem ParentProjectItem => throw new NotSupportedException();

        public CodeModel CodeModel => throw new NotSupportedException();

        public void Delete() => throw new NotSupportedException();
    }

    /// <summary>
    /// Kind given to every fake that is expected to be mapped; a different kind is used below for
    /// one that is not.
    /// </summary>
    private const string _csharpKind = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";

    [Fact]
    public void TheIdeProjectAndItsRoslynProjectsArePairedByPath()
    {
        var aggregator = new ProjectMapAggregator();
        IDteProjectEventsListener dte = aggregator;
        IRoslynProjectEventsListener roslyn = aggregator;
        IProjectMapSource source = aggregator;

        using var workspace = new AdhocWorkspace();
        // GetFullPath resolves against the current directory, giving one absolute path shared by
        // both Roslyn projects and the IDE project.
        var path = System.IO.Path.GetFullPath( "Lib.csproj" );
        // Both Roslyn projects get the same file path and assembly name but different project
        // names, Lib(net6.0) and Lib(net48).
        Microsoft.CodeAnalysis.Project Target( string name )
            => workspace.AddProject( ProjectInfo.Create( ProjectId.CreateNewId(), VersionStamp.Default, name, "Lib", LanguageNames.CSharp, filePath: path ) );

        var net6 = Target( "Lib(net6.0)" );
        var net48 = Target( "Lib(net48)" );

        // Events arrive Roslyn, then IDE, then Roslyn, and the IDE path is upper-cased. The single
        // map asserted next shows that pairing ignores case and does not depend on which side
        // arrives first.
        roslyn.OnRoslynProjectChanged( net6 );
        dte.OnDteProjectChanged( new FakeDteProject( path.ToUpperInvariant(), _csharpKind ) );
        roslyn.OnRoslynProjectChanged( net48 );

        var map = Assert.Single( source.GetAll() );
        Assert.Equal( path.ToUpperInvariant(), map.DteProjectInfo.Path );
        // Names are sorted because the order of RoslynProjects.Values is not part of what is
        // checked.
        Assert.Equal( new[] { "Lib(net48)", "Lib(net6.0)" }, map.RoslynProjects.Values.Select( p => p.Name ).OrderBy( n => n ) );

        // A project of an unsupported kind is not mapped.
        dte.OnDteProjectChanged( new FakeDteProject( "Setup.vdproj", "{54435603-DBB4-11D2-8724-00A0C9A8B90C}" ) );
        Assert.Single( source.GetAll() );

        // The map goes once both sides are removed.
        roslyn.OnRoslynProjectRemoved( net6 );
        roslyn.OnRoslynProjectRemoved( net48 );
        // With both Roslyn projects removed, the IDE project alone still keeps the map.
        Assert.Single( source.GetAll() );
        // This fake is a new object with the original-case path, so removal also matches by path
        // rather than by instance or case.
        dte.OnDteProjectRemoved( new FakeDteProject( path, _csharpKind ) );
        Assert.Empty( source.GetAll() );
    }

    [Fact]
    public async Task EachWaitForAProjectEndsWhenItsProjectIsAddedOrTheSolutionCloses()
    {
        var solution = new PsSolutionInfo();
        PsProjectInfo Project( string name )
        {
            var path = System.IO.Path.GetFullPath( name + ".csproj" );

            // Every project belongs to the same solution, and the waits below are keyed by each
            // project's Id.
            return new PsProjectInfo( new FakeDteProject( path, _csharpKind ), new( path, "Debug", "Any CPU" ), name, path, solution, false, LanguageNames.CSharp, null!, false, true );
        }

        var app = Project( "App" );
        var lib = Project( "Lib" );
        // All waits start before any project is added. Lib is waited on twice to check that more
        // than one waiter per id is released.
        var waitForApp = solution.WaitForProjectAsync( app.Id, CancellationToken.None ).AsTask();
        var waitForLib = solution.WaitForProjectAsync( lib.Id, CancellationToken.None ).AsTask();
        var waitForLibAgain = solution.WaitForProjectAsync( lib.Id, CancellationToken.None ).AsTask();

        // The project of the later waits is added: those waits end, the other one goes on waiting.
        solution.Projects.Add( lib );
        // WhenAny with a five-second delay keeps a wait that never ends from hanging the test;
        // getting the wait task back means it finished first.
        Assert.Same( waitForLib, await Task.WhenAny( waitForLib, Task.Delay( 5000 ) ) );
        // The wait's result is the very project instance that was added.
        Assert.Same( lib, await waitForLibAgain );
        Assert.False( waitForApp.IsCompleted );

        // Closing the solution ends the wait for a project that will not come.
        solution.Dispose();
        Assert.Same( waitForApp, await Task.WhenAny( waitForApp, Task.Delay( 5000 ) ) );
        // Disposing the solution ends the pending wait as faulted rather than with a result.
        Assert.True( waitForApp.IsFaulted );
    }
}
