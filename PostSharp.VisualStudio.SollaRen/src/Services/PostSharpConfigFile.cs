/*
 * Finds the PostSharp configuration files that apply to a Roslyn project and reads license values
 * from them. GetInstances first yields a project-specific .psproj file beside the project file,
 * then each postsharp.config found walking up from the project's directory to the root, nearest
 * first. Each instance loads its XML when constructed, and malformed XML is traced rather than
 * thrown.
 */
using PostSharp.Patterns.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace PostSharp.VisualStudio.SollaRen.Services
{
    internal class PostSharpConfigFile
    {
        private const string _projectNamespace = "http://schemas.postsharp.org/1.0/configuration";
        private readonly XmlDocument _xmlDocument;

        public static IEnumerable<PostSharpConfigFile> GetInstances( Microsoft.CodeAnalysis.Project project )
        {
            // ChangeExtension swaps the project's extension, e.g. C:\src\App\App.csproj becomes
            // C:\src\App\App.psproj.
            var projectSpecificConfigFilePath = Path.ChangeExtension(project.FilePath, ".psproj");

            if ( File.Exists( projectSpecificConfigFilePath ) )
            {

                yield return new PostSharpConfigFile( projectSpecificConfigFilePath );
            }

            var directory = Path.GetDirectoryName(project.FilePath);

            // GetDirectoryName returns null at a root, ending the walk, e.g. C:\src\App, then
            // C:\src, then C:\.
            while ( !string.IsNullOrEmpty( directory ) )
            {

                var configFilePath = Path.Combine( directory, "postsharp.config" );

                if ( File.Exists( configFilePath ) )
                {

                    yield return new PostSharpConfigFile( configFilePath );
                }

                directory = Path.GetDirectoryName( directory );
            }
        }

        /// <summary>
        /// Private, so instances come from GetInstances, which only passes paths it has just seen
        /// exist.
        /// </summary>
        private PostSharpConfigFile([Required] string fileName)
        {
            this.FileName = fileName;
            this._xmlDocument = new XmlDocument();

            try
            {
                this._xmlDocument.Load( fileName );
            }
            catch ( XmlException ex )
            {
                Trace.TraceError( $"Exception when loading the project file \"{fileName}\": {ex.Message}", ex );
            }
        }

        public string FileName { get; }


        private XmlNamespaceManager CreateNamespaceManager()
        {
            var namespaceManager = new XmlNamespaceManager( this._xmlDocument.NameTable );
            // Binding the prefix lets the XPath in GetLicenses match namespaced elements;
            // unprefixed names would match nothing.
            namespaceManager.AddNamespace( "p", _projectNamespace );
            return namespaceManager;
        }

        public IReadOnlyList<string> GetLicenses()
        {
            // Only License elements directly under the root Project element are read.
            var licenseNodes = this._xmlDocument.SelectNodes( "/p:Project/p:License", this.CreateNamespaceManager() );
            if ( licenseNodes is not null && licenseNodes.Count > 0 )
            {
                List<string> result = new();
                foreach (XmlElement licenseNode in licenseNodes)
                {
                    var value = licenseNode.GetAttribute( "Value" );
                    if ( !string.IsNullOrWhiteSpace( value ) )
                    {
                        // Empty entries are kept, so "A;;B" yields "A", "", "B".
                        var values = value.Split( new[] { ";" }, StringSplitOptions.None );
                        result.AddRange( values );
                    }
                }

                return result;
            }
            else
            {
                return Array.Empty<string>();
            }
        }
    }
}
