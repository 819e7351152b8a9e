/*
 * Reads a PostSharp XML symbol file for one project and loads its aspect classes, instances,
 * targets, join points and annotations into the solution-wide aspect database. The static Parse
 * entry creates a fresh Impl for each call, which streams the file once with an XmlTextReader and
 * dispatches on element names, compared by reference against a shared name table. Attribute
 * strings may be '#key' shortcuts defined earlier in the file, and Evolution elements map renamed
 * declarations back to an earlier name; both are resolved before a declaration string reaches the
 * base parser. Format, XML and I/O failures are traced rather than thrown, and a schema that is
 * too new also raises a throttled warning dialog.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace PostSharp.VisualStudio.SollaRen.DataSources
{
    internal static partial class XmlSymbolFileParser
    {
        /// <summary>
        /// Guards the read-and-update of the last error time, so two concurrent parses cannot both
        /// decide to show the dialog.
        /// </summary>
        static readonly object _errorMessageLock = new object();

        /// <summary>
        /// Returns the project info even when parsing stops part-way, so callers get whatever was
        /// registered before the error; for a missing file it is created without its Assembly
        /// assigned. Only the four exception types in the filter are swallowed; cancellation
        /// surfaces as OperationCanceledException from the token checks and propagates to the
        /// caller.
        /// </summary>
        public static ProjectAspectInfo Parse( IProjectTargetInfo projectInfo, string symbolFilePath, NameTable nameTable, CancellationToken cancellationToken )
        {
            TraceUtility.TraceInformation( "Parsing file {0} into {1}.", symbolFilePath, projectInfo.Solution );
            // The before and after counts in the trace show how many aspect classes this file
            // added to the solution.
            TraceUtility.TraceInformation( "Aspect classes before: {0}.", projectInfo.Solution.AspectDb().Aspects.Count );
            // Impl holds per-file state and is marked thread-unsafe, so each call gets its own
            // instance.
            Impl parser = new Impl( nameTable );
            try
            {
                parser.Parse( projectInfo, symbolFilePath, cancellationToken );
            }
            catch ( Exception x ) when ( x is FormatException || x is XmlException || x is IOException || x is UnauthorizedAccessException )
            {
                TraceUtility.TraceError( "Cannot load symbol file '" + symbolFilePath + "': " + x.Message );
                TraceUtility.TraceInformation( x.ToString() );
            }

            TraceUtility.TraceInformation( "Aspect classes after: {0}.", projectInfo.Solution.AspectDb().Aspects.Count );

            return parser.ProjectInfo;
        }

        /// <summary>
        /// Shows the warning at most once every two hours across calls, using the persisted
        /// last-error time. For example, after an error at 10:00, one at 11:30 is suppressed
        /// because 12:00 is not before 11:30, while one at 12:05 is shown and resets the time.
        /// </summary>
        private static void ShowErrorMessage( string message )
        {
            bool shouldShow = false;
            lock ( _errorMessageLock )
            {
                var now = UserSettings.GetCurrentDateTime();
                if ( UserSettings.LastSymbolFileErrorTime.AddHours( 2 ) < now )
                {
                    UserSettings.LastSymbolFileErrorTime = now;
                    shouldShow = true;
                }
            }

            // The dialog is shown outside the lock, so a modal box does not keep other threads
            // waiting to check the time.
            if ( shouldShow )
            {
                VsMessageBox.ShowWarning( message, "PostSharp" );
            }
        }


        [ThreadUnsafe]
        private partial class Impl : DeclarationParser
        {
            /// <summary>
            /// Instance, Target and JoinPoint children are matched only in this namespace, whereas
            /// the top-level dispatch in Parse compares local names alone.
            /// </summary>
            private const string _defaultXmlNamespace = "http://schemas.postsharp.org/2.0/symbols";


            /// <summary>
            /// Files whose SchemaVersion attribute exceeds this value are rejected in
            /// ValidateSchemaVersion.
            /// </summary>
            private readonly int _maximalSupportedSchemaVersion;
            /// <summary>
            /// Lives only for the using block in Parse; every Read helper reads attributes from the
            /// reader's current element, so each must run while the reader sits on that element.
            /// </summary>
            [Child( DisableBehaviorPropagation = true )]
            private XmlTextReader _reader;
            /// <summary>
            /// Shortcut table filled by ResolveString: maps a '#key' to the text it was defined
            /// with earlier in the file.
            /// </summary>
            [Child]
            private AdvisableDictionary<string, string> _shortcuts;
            /// <summary>
            /// Maps a newer declaration name to the earliest name it evolved from; filled by
            /// ReadEvolution, consulted by ResolveDeclarationString and set to null after a
            /// completed parse.
            /// </summary>
            [Child]
            private AdvisableDictionary<string, string> _evolutionsInvertMapping;
            private string _symbolFilePath;
            private string _projectAssemblyName;
            private CancellationToken _cancellationToken;

            /// <summary>
            /// Passed to the XmlTextReader so the names it reports are the very string instances
            /// held in this table's fields, which is what makes the ReferenceEquals dispatch in
            /// Parse work.
            /// </summary>
            [Reference] private readonly DeclarationParserNameTable _xmlReaderNameTable;

            /// <param name="nameTable">The table in which the names of the declarations are interned.</param>
            public Impl( NameTable nameTable ) : base( nameTable )
            {
                this._xmlReaderNameTable = new DeclarationParserNameTable();

                // The highest version of the symbol file schema that this parser reads.
                this._maximalSupportedSchemaVersion = 1;
            }

            [Reference]
            public ProjectAspectInfo ProjectInfo { get; private set; }

            /// <summary>
            /// Per-project section of the aspect database: it receives line counts, targets and
            /// annotations, while solution-wide aspects and advices are reached through its
            /// Solution.
            /// </summary>
            [Reference]
            private AspectDbProject _aspectDbProject;


            /// <summary>
            /// Sets up per-file state, then streams the document once. Each Symbols, Evolution,
            /// Class or Annotation element is handed to its reader, which walks into its own
            /// children, so the loop resumes after whatever was consumed; other elements are
            /// skipped. Order matters: Evolution elements and '#key=' definitions only affect
            /// strings read after them.
            /// </summary>
            public void Parse( [Required] IProjectTargetInfo projectInfo, [Required] string symbolFilePath, CancellationToken cancellationToken )
            {
                this._symbolFilePath = symbolFilePath;
                this._cancellationToken = cancellationToken;
                this._projectAssemblyName = Path.GetFileNameWithoutExtension( projectInfo.OutputPath );

                this.ProjectInfo = new ProjectAspectInfo( projectInfo );
                this._aspectDbProject = projectInfo.AspectDb();

                // Base-class setup runs before the cache and the assembly are created.
                this.Initialize( projectInfo );


                if ( !File.Exists( this._symbolFilePath ) )
                {
                    TraceUtility.TraceWarning( "Symbol file '{0}' does not exist.", this._symbolFilePath );
                }
                else
                {
                    TraceUtility.TraceInformation( "Opening and parsing file '{0}'.", this._symbolFilePath );

                    this.CreateCache();
                    this.ProjectInfo.Assembly = this.ParseAssembly( this._projectAssemblyName );
                    // Both lookup tables must exist before the first element is read, because
                    // ResolveString and ResolveDeclarationString use them for every attribute.
                    this._shortcuts = new AdvisableDictionary<string, string>( 1024 );
                    this._evolutionsInvertMapping = new AdvisableDictionary<string, string>( 128 );
                    using ( this._reader = new XmlTextReader( this._symbolFilePath, this._xmlReaderNameTable ) )
                    {
                        // With no resolver, external DTDs and entities named in the file are not
                        // fetched.
                        this._reader.XmlResolver = null;

                        while ( this._reader.Read() )
                        {
                            this._cancellationToken.ThrowIfCancellationRequested();

                            if ( this._reader.NodeType != XmlNodeType.Element )
                            {
                                continue;
                            }

                            var name = this._reader.LocalName;

                            // Reference comparison is enough because LocalName comes from the
                            // reader's name table; a string with the same text built elsewhere
                            // would not match.
                            if ( object.ReferenceEquals( name, this._xmlReaderNameTable.Symbols ) )
                            {
                                this.ReadRoot();
                            }
                            else if ( object.ReferenceEquals( name, this._xmlReaderNameTable.Evolution ) )
                            {
                                this.ReadEvolution();
                            }
                            else if ( object.ReferenceEquals( name, this._xmlReaderNameTable.Class ) )
                            {
                                this.ReadAspectClass();
                            }
                            else if ( object.ReferenceEquals( name, this._xmlReaderNameTable.Annotation ) )
                            {
                                this.ReadAnnotation();
                            }
                        }
                    }
                }

                this.ClearCache();
                this._evolutionsInvertMapping = null;
            }


            /// <summary>
            /// Missing or non-numeric line counts become 0. The schema check comes after the
            /// counts, so a rejected file still leaves them set on the project.
            /// </summary>
            private void ReadRoot()
            {
                this._aspectDbProject.ManualLinesOfCode = this.ReadAttributeInt32( this._xmlReaderNameTable.LinesOfCode ) ?? 0;
                this._aspectDbProject.PostSharpLinesOfCode = this.ReadAttributeInt32( this._xmlReaderNameTable.PostSharpLinesOfCode ) ?? 0;

                this.ValidateSchemaVersion();
            }

            /// <summary>
            /// A missing or unparsable SchemaVersion reads as 0 and is accepted; version 2, for
            /// example, exceeds the supported 1 and fails. The thrown FormatException is caught and
            /// traced by the static Parse, ending the read, while the dialog appears at most once
            /// every two hours.
            /// </summary>
            private void ValidateSchemaVersion()
            {
                int schemaVersion = this.ReadAttributeInt32( this._xmlReaderNameTable.SchemaVersion ) ?? 0;
                if ( schemaVersion > this._maximalSupportedSchemaVersion )
                {
                    string message;

                    // Check whether we can tell a minimal version of PostSharp Tools for Visual Studio.
                    if ( Version.TryParse( this._reader.GetAttribute( this._xmlReaderNameTable.PostSharpVersion ), out Version requiredVersion ) )
                    {
                        message = string.Format( "The current version PostSharp Tools for Visual Studio ({1}) is not compatible with the version of the PostSharp compiler used in this solution. " +
                                                 "Please update " +
                                                 "PostSharp Tools for Visual Studio to version {0} or later.", requiredVersion.ToString( 3 ), ApplicationInfo.Version.ToString( 3 ) );
                    }
                    else
                    {
                        message = string.Format( "The current version PostSharp Tools for Visual Studio ({0}) is not compatible with the version of the PostSharp compiler used in this solution. " +
                                                 "Please update PostSharp Tools for Visual Studio to the latest version.",
                            ApplicationInfo.Version.ToString( 3 ) );
                    }

                    ShowErrorMessage( message );
                    throw new FormatException( message );
                }
            }


            /// <summary>
            /// Both attributes pass through ResolveDeclarationString, so shortcuts are expanded and
            /// an already renamed name is translated to its earliest form first. For A to B
            /// followed by B to C, the first element stores B as A; in the second, B resolves to A,
            /// so C is stored as A as well, and later references to B or C both resolve to A. A
            /// missing attribute throws FormatException naming the current line.
            /// </summary>
            private void ReadEvolution()
            {
                string source = this.ResolveDeclarationString( this._reader.GetAttribute( this._xmlReaderNameTable.Source ) );
                string target = this.ResolveDeclarationString( this._reader.GetAttribute( this._xmlReaderNameTable.Target ) );

                if ( source == null )
                {
                    throw new FormatException( string.Format(
                        "Missing @Source attribute at {0}, line {1}.",
                        this._symbolFilePath,
                        this._reader.LineNumber ) );
                }

                if ( target == null )
                {
                    throw new FormatException( string.Format(
                        "Missing @Target attribute at {0}, line {1}.",
                        this._symbolFilePath,
                        this._reader.LineNumber ) );
                }

                // create an entry in the invert mapping
                if ( this._evolutionsInvertMapping.TryGetValue( source, out var sourceSource ) )
                {
                    // this is a sequence: save the target direction Source->Target->Target2
                    this._evolutionsInvertMapping[target] = sourceSource;
                    // This branch applies when the resolved source is itself a key, storing the
                    // target under that key's earliest name.
                    return;
                }

                // save the reverse direction 
                this._evolutionsInvertMapping[target] = source;
            }


            /// <summary>
            /// The aspect class is looked up or created in the solution-wide aspect table, so the
            /// same class seen in the files of several projects shares one AspectInfo. Each
            /// Instance child in the symbols namespace is then read in turn; an element without
            /// such children adds only the class.
            /// </summary>
            private void ReadAspectClass()
            {
                var declaration = (TypeDeclarationInfo)this.ParseDeclaration( this._reader.GetAttribute( this._xmlReaderNameTable.Class ) )
                                  ?? throw new FormatException( string.Format(
                                      "Missing @Class attribute at {0}, line {1}.",
                                      this._symbolFilePath,
                                      this._reader.LineNumber ) );

                AspectInfo aspect = this._aspectDbProject.Solution.Aspects.GetOrAdd(
                    declaration,
                    _ => new AspectInfo( this.ProjectInfo.Project.Solution, declaration ) );

                // ReadToDescendant moves the reader onto the first Instance, so attributes read
                // from here on belong to the instance, not to the class.
                if ( this._reader.ReadToDescendant( "Instance", _defaultXmlNamespace ) )
                {
                    do
                    {
                        this.ReadAspectInstance( aspect );
                    }
                    while ( this._reader.ReadToNextSibling( this._xmlReaderNameTable.Instance, _defaultXmlNamespace ) );
                }
            }


            /// <summary>
            /// An instance is keyed by its Id attribute when a Declaration is given; for one
            /// declared by a custom attribute, the key is built from File, Line and Column, so
            /// Foo.cs, 12 and 5 give Foo.cs(12,5). A non-numeric Line or Column throws
            /// FormatException from int.Parse. An instance with a declaration but no Id is skipped,
            /// and the Parse loop then passes over its Target children.
            /// </summary>
            private void ReadAspectInstance( AspectInfo aspect )
            {
                // --- Local functions 
                bool ParseBool( string value, string attribute )
                {
                    // Only the exact lowercase strings are accepted; an absent attribute counts as
                    // false, and anything else, such as True, throws FormatException.
                    switch ( value )
                    {
                        case "true":
                            return true;

                        case "false":
                        case null:
                            return false;

                        default:
                            throw new FormatException( $"Invalid value for {attribute} attribute at {this._symbolFilePath}, line {this._reader.LineNumber}." );
                    }
                }


                // Parse the attributes.

                var declaration = this.ParseDeclaration( this._reader.GetAttribute( this._xmlReaderNameTable.Declaration ) );

                string id;
                ICodeLocation location;

                if ( declaration != null )
                {
                    id = this._reader.GetAttribute( this._xmlReaderNameTable.Id );

                    if ( id == null )
                    {
                        // The file from PostSharp is corrupted.
                        return;
                    }

                    location = declaration;
                }
                else
                {
                    // It is the custom attribute. Deduce the id from the location.
                    string file = this._reader.GetAttribute( this._xmlReaderNameTable.File );
                    int line = int.Parse( this._reader.GetAttribute( this._xmlReaderNameTable.Line ) );
                    int column = int.Parse( this._reader.GetAttribute( this._xmlReaderNameTable.Column ) );

                    id = file + "(" + line + "," + column + ")";
                    location = new FileLocation( file, line, column );
                }

                bool forwardRef = ParseBool( this._reader.GetAttribute( this._xmlReaderNameTable.ForwardRef ), "ForwardRef" );

                // Create or patch the aspect instance.
                AspectInstanceInfo aspectInstance = aspect.Instances.GetItem( id );

                // A forward reference creates the instance as unresolved, and a later non-forward
                // occurrence with the same key resolves it to its declaration. Repeated entries
                // reuse the instance, and their targets are merged into it.
                if ( aspectInstance == null )
                {
                    aspectInstance = new AspectInstanceInfo( aspect, location, id, !forwardRef );
                    aspect.Instances.Add( aspectInstance );
                }
                else if ( !forwardRef && !aspectInstance.IsResolved )
                {
                    aspectInstance.ResolveTargetDeclaration( declaration );
                }

                // Read targets
                if ( this._reader.ReadToDescendant( this._xmlReaderNameTable.Target, _defaultXmlNamespace ) )
                {
                    // Each Target child is read while the reader sits on it.
                    do
                    {
                        this._cancellationToken.ThrowIfCancellationRequested();
                        this.ReadAspectTarget( aspectInstance );
                    }
                    while ( this._reader.ReadToNextSibling( this._xmlReaderNameTable.Target, _defaultXmlNamespace ) );
                }
            }


            /// <summary>
            /// An annotation without a resolvable Target is dropped. Class, Description and
            /// Arguments are optional and pass through ResolveString, so they may be '#key'
            /// shortcuts and come back null when absent or empty. The avoided lines are added to
            /// the target declaration's total before the annotation is registered with the project
            /// and the solution's aspect references.
            /// </summary>
            private void ReadAnnotation()
            {
                var target = this.ParseDeclaration( this._reader.GetAttribute( this._xmlReaderNameTable.Target ) );
                if ( target == null )
                {
                    // The file from PostSharp is corrupted.
                    return;
                }

                var annotation = this.ParseDeclaration( this._reader.GetAttribute( this._xmlReaderNameTable.Class ) );
                var description = this.ResolveString( this._reader.GetAttribute( this._xmlReaderNameTable.Description ) );
                var arguments = this.ResolveString( this._reader.GetAttribute( this._xmlReaderNameTable.Arguments ) );

                int linesAvoided = this.ReadLinesAvoidedAttribute();
                AnnotationInfo value = new AnnotationInfo( target, annotation, arguments, description, linesAvoided );
                target.IncrementTotalLinesOfCodeAvoided( linesAvoided );
                this._aspectDbProject.AddAnnotation( value );

                this._aspectDbProject.Solution.AddAspectReference( value );
            }


            /// <summary>
            /// Without a Target attribute, the target is the declaration the instance is defined
            /// on. Targets are keyed by declaration within the instance, so a repeated Target adds
            /// its avoided lines and join points to the existing object, and its Tags are used only
            /// when the object is first created.
            /// </summary>
            private void ReadAspectTarget( AspectInstanceInfo aspectInstance )
            {
                var targetDeclaration = this.ParseDeclaration( this._reader.GetAttribute( this._xmlReaderNameTable.Target ) )
                                        ?? (DeclarationInfo) aspectInstance.DefinedOn;
                var tags = this._reader.GetAttribute( this._xmlReaderNameTable.Tags );

                // Create or patch the AspectTarget object.
                var target = aspectInstance.Targets.GetOrAdd( targetDeclaration, d => new AspectTargetInfo( aspectInstance, d, tags ) );

                int linesAvoided = this.ReadLinesAvoidedAttribute();

                // Avoided lines count both on the target and in the declaration's running total;
                // zero skips the update.
                if ( linesAvoided != 0 )
                {
                    target.LinesOfCodeAvoided += linesAvoided;
                    target.TargetDeclaration.IncrementTotalLinesOfCodeAvoided( linesAvoided );
                }


                // Parse all join points, if any.
                if ( this._reader.ReadToDescendant( this._xmlReaderNameTable.JoinPoint, _defaultXmlNamespace ) )
                {
                    // The position of the join point among this Target's children, starting at 0;
                    // ReadJoinPoint folds it into the ordering key.
                    int index = 0;
                    do
                    {
                        this.ReadJoinPoint( target, index );

                        index++;
                    }
                    while ( this._reader.ReadToNextSibling( this._xmlReaderNameTable.JoinPoint, _defaultXmlNamespace ) );
                }

                // Registration runs on every occurrence, including when the target already
                // existed.
                this._aspectDbProject.AddAspectTarget( target );
                this._aspectDbProject.Solution.AddAspectReference( target );
            }


            /// <summary>
            /// A missing Advised falls back to the target declaration, and a missing Advising to
            /// the aspect class. Advices are shared across the solution per advising declaration,
            /// and the aspect and the advice are linked both ways through GetOrAdd.
            /// </summary>
            private void ReadJoinPoint( AspectTargetInfo target, int index )
            {
                // Add the join-point.
                var adviced = this.ParseDeclaration( this._reader.GetAttribute( this._xmlReaderNameTable.Advised ) ) ?? target.TargetDeclaration;
                var declaringDeclaration = this.ParseDeclaration( this._reader.GetAttribute( this._xmlReaderNameTable.Advising ) )
                                           ?? target.Aspect.AspectDeclaration;
                string semantic = this._reader.GetAttribute( this._xmlReaderNameTable.Semantic );

                if ( semantic != null )
                {
                    // Interning lets the many join points with the same semantic share one string.
                    semantic = string.Intern( semantic );
                }

                var ordinal = this._reader.GetAttribute( this._xmlReaderNameTable.Ordinal );
                int semanticOrder;

                // An absent or empty Ordinal means 1; a non-numeric one leaves 0, since
                // int.TryParse sets its output to 0 on failure.
                if ( !string.IsNullOrEmpty( ordinal ) )
                {
                    int.TryParse( ordinal, out semanticOrder );
                }
                else
                {
                    semanticOrder = 1;
                }

                // Builds a sort key with the ordinal in the upper bits and the child index in the
                // low four. For example, ordinal 2 at index 3 gives 32 | 3 = 35, so join points
                // order by ordinal first and by position within it.
                semanticOrder = ( semanticOrder << 4 ) | index;

                var advisingDescription = this.ResolveString( this._reader.GetAttribute( this._xmlReaderNameTable.Description ) );

                AdviceInfo advising = this._aspectDbProject.Solution.Advices.GetOrAdd( declaringDeclaration, a => new AdviceInfo( a ) );
                int linesAvoided = this.ReadLinesAvoidedAttribute();
                JoinPointInfo adviceJoinPoint = new JoinPointInfo( target, adviced, advising, semanticOrder, semantic, advisingDescription, linesAvoided );

                target.JoinPoints.Add( adviceJoinPoint );

                // Attach other relationships between objects.
#pragma warning disable HAA0101 // Array allocation for params parameter
                advising.Aspects.GetOrAdd( target.Aspect );
                target.Aspect.Advices.GetOrAdd( advising );
#pragma warning restore HAA0101 // Array allocation for params parameter

                advising.JoinPoints.Add( adviceJoinPoint );

                // Only the advised declaration's total is updated here; the join point carries its
                // own count.
                if ( linesAvoided != 0 )
                {
                    adviced.IncrementTotalLinesOfCodeAvoided( linesAvoided );
                }

                this._aspectDbProject.Solution.AddAspectReference( adviceJoinPoint );
            }


            /// <summary>
            /// A missing or non-numeric LinesAvoided reads as 0.
            /// </summary>
            private int ReadLinesAvoidedAttribute()
            {
                return (int?)this.ReadAttributeInt32( this._xmlReaderNameTable.LinesAvoided ) ?? 0;
            }

            /// <summary>
            /// Returns null for an absent, empty or non-integer attribute on the current element,
            /// leaving the default to the caller.
            /// </summary>
            private int? ReadAttributeInt32( string attributeName )
            {
                var attr = this._reader.GetAttribute( attributeName );

                if ( !string.IsNullOrEmpty( attr ) && int.TryParse( attr, out var attrValue ) )
                {
                    return attrValue;
                }

                return null;
            }

            /// <summary>
            /// Expands the file's shortcut syntax: '#key=text' defines key and returns text, '#key'
            /// returns the text defined earlier, and any other string is returned unchanged. For
            /// example, '#7=Ns.Foo' yields Ns.Foo, and a later '#7' does too. An undefined key
            /// throws FormatException, so a definition must come before its uses in document order.
            /// Null or empty input gives null.
            /// </summary>
            private string ResolveString( string s )
            {
                if ( string.IsNullOrEmpty( s ) )
                {
                    return null;
                }

                if ( s.StartsWith( "#" ) )
                {
                    // Only the first '=' splits, so the key cannot contain one but the text may.
                    var equalIndex = s.IndexOf( '=' );

                    string declarationStr;
                    if ( equalIndex < 0 )
                    {
                        var index = s.Substring( 1 );
                        if ( !this._shortcuts.TryGetValue( index, out declarationStr ) )
                        {
                            throw new FormatException(
                                string.Format(
                                    "Invalid declaration key in file {0} near to line {1}.",
                                    this._symbolFilePath,
                                    this._reader.LineNumber ) );
                        }
                    }
                    else
                    {
                        var index = s.Substring( 1, equalIndex - 1 );
                        declarationStr = s.Substring( equalIndex + 1 );

                        this._shortcuts.Add( index, declarationStr );
                    }

                    return declarationStr;
                }
                else
                {
                    return s;
                }
            }


            /// <summary>
            /// Expands a shortcut, then maps the name through the inverted evolutions so a renamed
            /// declaration resolves to its earliest name. One lookup is enough because
            /// ReadEvolution already stores the earliest name for every chain.
            /// </summary>
            protected override string ResolveDeclarationString( string declarationStr )
            {
                var source = this.ResolveString( declarationStr );

                if (source == null)
                {
                    return null;
                }

                if ( this._evolutionsInvertMapping.TryGetValue(source, out var target ) )
                {
                    return target;
                }

                return source;
            }


            /// <summary>
            /// Reports the symbol file and the reader's current line as location text.
            /// </summary>
            protected override string GetCurrentLocation()
            {
                return string.Format(
                    "file {0} near to line {1}.",
                    this._symbolFilePath,
                    this._reader.LineNumber );
            }

            /// <summary>
            /// The output file name without its extension, so bin/Debug/MyLib.dll gives MyLib.
            /// </summary>
            protected override string GetDefaultAssemblyName() => this._projectAssemblyName;
        }


        /// <summary>
        /// Pre-atomizes every element and attribute name the parser uses. Each field holds the
        /// instance returned by Add, which is also the instance the reader hands back for that
        /// name, so the fields can be compared by reference. Names such as Class and Target serve
        /// both as element and as attribute names.
        /// </summary>
        private sealed class DeclarationParserNameTable : NameTable
        {
            public readonly string Symbols;
            public readonly string Evolution;
            public readonly string Class;
            public readonly string Annotation;
            public readonly string LinesOfCode;
            public readonly string PostSharpLinesOfCode;
            public readonly string SchemaVersion;
            public readonly string PostSharpVersion;
            public readonly string Source;
            public readonly string Target;
            public readonly string Instance;
            public readonly string Declaration;
            public readonly string Id;
            public readonly string File;
            public readonly string Line;
            public readonly string Column;
            public readonly string ForwardRef;
            public readonly string Tags;
            public readonly string Description;
            public readonly string Arguments;
            public readonly string JoinPoint;
            public readonly string Advised;
            public readonly string Advising;
            public readonly string Semantic;
            public readonly string Ordinal;
            public readonly string LinesAvoided;


            /// <summary>
            /// The order of the Add calls does not matter; each name is added once.
            /// </summary>
            public DeclarationParserNameTable()
            {
                this.LinesAvoided = this.Add( "LinesAvoided" );
                this.Ordinal = this.Add( "Ordinal" );
                this.Semantic = this.Add( "Semantic" );
                this.Advising = this.Add( "Advising" );
                this.Advised = this.Add( "Advised" );
                this.JoinPoint = this.Add( "JoinPoint" );
                this.Arguments = this.Add( "Arguments" );
                this.Description = this.Add( "Description" );
                this.ForwardRef = this.Add( "ForwardRef" );
                this.Tags = this.Add( "Tags" );
                this.Column = this.Add( "Column" );
                this.Line = this.Add( "Line" );
                this.File = this.Add( "File" );
                this.Id = this.Add( "Id" );
                this.Declaration = this.Add( "Declaration" );
                this.Instance = this.Add( "Instance" );
                this.Target = this.Add( "Target" );
                this.Source = this.Add( "Source" );
                this.PostSharpVersion = this.Add( "PostSharpVersion" );
                this.SchemaVersion = this.Add( "SchemaVersion" );
                this.PostSharpLinesOfCode = this.Add( "PostSharpLinesOfCode" );
                this.LinesOfCode = this.Add( "LinesOfCode" );
                this.Annotation = this.Add( "Annotation" );
                this.Class = this.Add( "Class" );
                this.Evolution = this.Add( "Evolution" );
                this.Symbols = this.Add( "Symbols" );
            }
        }
    }
}
