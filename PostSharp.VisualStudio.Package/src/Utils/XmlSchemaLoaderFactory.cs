/*
 * Attaches an XmlSchemaLoader to editable views of the postsharp.config content type. The two
 * exported static definitions declare that content type as based on XML and map the file name
 * postsharp.config to it. The editor then calls VsTextViewCreated for matching views, which
 * resolves the WPF view, its document and file path, and stores a new loader in the view's
 * property bag. A failed check only traces a warning and returns.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Package.Utils;

[TextViewRole(PredefinedTextViewRoles.Editable)]
[ContentType( "postsharp.config" )]
[Name( "PostSharp configuration file schema loader" )]
[Export(typeof(IVsTextViewCreationListener))]
[Immutable]
public class XmlSchemaLoaderFactory : IVsTextViewCreationListener
{
    [Reference] private readonly IVsEditorAdaptersFactoryService _adaptersFactory;

    /// <summary>
    /// The "postsharp.config" content type, an XML content type that the editor gives to the files of that name.
    /// </summary>
    [Export]
    [Name( "postsharp.config" )]
    [BaseDefinition( "XML" )]
    internal static ContentTypeDefinition PostSharpConfigContentType = null!;

    [Export]
    [FileName( "postsharp.config" )]
    [ContentType( "postsharp.config" )]
    internal static FileExtensionToContentTypeDefinition PostSharpConfigFileName = null!;

    /// <summary>
    /// Runs PackageModule.EnsureInitialized before the first instance is created or any static
    /// member is used.
    /// </summary>
    static XmlSchemaLoaderFactory()
    {
        PackageModule.EnsureInitialized();
    }

    [ImportingConstructor]
    public XmlSchemaLoaderFactory( IVsEditorAdaptersFactoryService adaptersFactory )
    {
        this._adaptersFactory = adaptersFactory;
    }

    public void VsTextViewCreated( Microsoft.VisualStudio.TextManager.Interop.IVsTextView textViewAdapter )
    {
        ITextView wpfTextView = this._adaptersFactory.GetWpfTextView( textViewAdapter );

        if ( wpfTextView == null )
        {
            PostSharp.Settings.TraceUtility.TraceWarning( "XmlSchemaLoaderFactory: Cannot create ITextView from textViewAdapter." );

            return;
        }

        // The backing ITextDocument is stored in the buffer's property bag under its own type, so
        // a buffer without one has no file to check.
        if ( !wpfTextView.TextBuffer.Properties.TryGetProperty( typeof( ITextDocument ), out ITextDocument document ) )
        {
            PostSharp.Settings.TraceUtility.TraceWarning( "XmlSchemaLoaderFactory: Cannot get ITextDocument from wpfTextView." );

            return;
        }

        if ( string.IsNullOrEmpty( document.FilePath ) )
        {
            PostSharp.Settings.TraceUtility.TraceWarning( "XmlSchemaLoaderFactory: FilePath is empty" );

            return;
        }

        // Rejects other .config files: "App.config" ends with ".config" but not
        // "postsharp.config", so it returns here. "PostSharp.config" passes because both
        // comparisons ignore case. A path that does not end in ".config" also passes.
        if ( document.FilePath.EndsWith( ".config", StringComparison.InvariantCultureIgnoreCase ) &&
             !document.FilePath.EndsWith( "postsharp.config", StringComparison.OrdinalIgnoreCase ) )
        {
            PostSharp.Settings.TraceUtility.TraceWarning( "XmlSchemaLoaderFactory: {0} is not PostSharp configuration file.", document.FilePath );

            return;
        }

        // The loader is stored under the XmlSchemaLoader type, so other code can fetch it from the
        // view's properties with that key.
        wpfTextView.Properties.AddProperty( typeof( XmlSchemaLoader ),
                                            new XmlSchemaLoader( textViewAdapter, wpfTextView ) );
    }
}
