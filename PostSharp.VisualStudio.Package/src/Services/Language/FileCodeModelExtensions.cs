/*
 * Adds helpers to the Visual Studio code model. One finds the code element at a text point and
 * returns null instead of throwing. The others check for and add using directives, where
 * AddImportIfNeeded calls IsNamespaceImported first so an import already present is not added
 * again.
 */
using EnvDTE;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Linq;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    public static class FileCodeModelExtensions
    {
        public static CodeElement? CodeElementFromPointSafe( this FileCodeModel fileCodeModel, TextPoint point, vsCMElement scope )
        {
            CodeElement? codeElement;
            // Any exception from CodeElementFromPoint, not only COMException, is traced with the
            // point and scope and turned into null, so callers must handle null.
            try
            {
                codeElement = fileCodeModel.CodeElementFromPoint( point, scope );
            }
            catch
            {
                TraceUtility.TraceError("CodeElementFromPoint failed for following parameters: {0}, {1}", point, scope);

                codeElement = null;
            }

            return codeElement;
        }

        public static bool IsNamespaceImported( this FileCodeModel2 fileCodeModel, string namespaceName )
        {
            // Only the file's top-level code elements are scanned, and names are compared with
            // exact, case-sensitive equality. An import nested inside a namespace block is
            // therefore not found.
            foreach (var import in fileCodeModel.CodeElements.OfType<CodeImport>())
            {
                if (import.Namespace == namespaceName)
                    return true;
            }

            return false;
        }

        public static bool AddImportIfNeeded( this FileCodeModel2 fileCodeModel, string namespaceName )
        {
            if ( fileCodeModel.IsNamespaceImported( namespaceName ) )
            { 
                return false;
            }
            else
            {
               // Returns true only when an import was added. Type.Missing is passed as the
               // position and an empty string as the alias.
               fileCodeModel.AddImport( namespaceName, Type.Missing, "" );
               return true;
            }
        }
       
    }
}
