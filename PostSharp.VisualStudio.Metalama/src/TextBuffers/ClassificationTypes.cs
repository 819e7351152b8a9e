/*
 * Registers four editor classification types through MEF and gives each a format that the editor
 * applies to text classified with it. Each type field is discovered by its Export and Name
 * attributes, and each format class attaches itself to a type by the same name string. Renaming a
 * type therefore means renaming it in the field, in the format's ClassificationTypeNames and Name,
 * and wherever it is looked up through the registry.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace PostSharp.VisualStudio.Metalama.TextBuffers
{
    /// <summary>
    /// The classification types that <see cref="TextBufferServicesImpl"/> gives to compile-time code, and how
    /// the editor shows them.
    /// </summary>
    internal static class ClassificationTypes
    {
        /// <summary>
        /// MEF reads the attributes, not the field; the field is not assigned here and stays null.
        /// </summary>
        [Export, Name( "Metalama/Dynamic" )]
        internal static ClassificationTypeDefinition? Dynamic;

        [Export, Name( "Metalama/TemplateKeyword" )]
        internal static ClassificationTypeDefinition? TemplateKeyword;

        [Export, Name( "Metalama/CompileTimeVariable" )]
        internal static ClassificationTypeDefinition? CompileTimeVariable;

        [Export, Name( "Metalama/CompileTime" )]
        internal static ClassificationTypeDefinition? CompileTime;

        /// <summary>
        /// UserVisible lists the format under its DisplayName in the editor's Fonts and Colors
        /// settings, where users can restyle it.
        /// </summary>
        [Export( typeof(EditorFormatDefinition) ), ClassificationType( ClassificationTypeNames = "Metalama/Dynamic" ), Name( "Metalama/Dynamic" ), UserVisible( true )]
        internal sealed class DynamicFormat : ClassificationFormatDefinition
        {
            public DynamicFormat() => (this.DisplayName, this.IsItalic) = ("Metalama Dynamic Code", true);
        }

        [Export( typeof(EditorFormatDefinition) ), ClassificationType( ClassificationTypeNames = "Metalama/TemplateKeyword" ), Name( "Metalama/TemplateKeyword" ), UserVisible( true )]
        internal sealed class TemplateKeywordFormat : ClassificationFormatDefinition
        {
            public TemplateKeywordFormat() => (this.DisplayName, this.IsBold) = ("Metalama Template Keyword", true);
        }

        [Export( typeof(EditorFormatDefinition) ), ClassificationType( ClassificationTypeNames = "Metalama/CompileTimeVariable" ), Name( "Metalama/CompileTimeVariable" ), UserVisible( true )]
        internal sealed class CompileTimeVariableFormat : ClassificationFormatDefinition
        {
            /// <summary>
            /// Compile-time variables get both italic and bold, which sets them apart from dynamic
            /// code, which is only italic, and from template keywords, which are only bold.
            /// </summary>
            public CompileTimeVariableFormat() => (this.DisplayName, this.IsItalic, this.IsBold) = ("Metalama Compile-Time Variable", true, true);
        }

        [Export( typeof(EditorFormatDefinition) ), ClassificationType( ClassificationTypeNames = "Metalama/CompileTime" ), Name( "Metalama/CompileTime" ), UserVisible( true )]
        internal sealed class CompileTimeFormat : ClassificationFormatDefinition
        {
            /// <summary>
            /// Draws a gray background at 15 percent opacity behind the text, so the text colours
            /// given by other classifications still show through.
            /// </summary>
            public CompileTimeFormat() => (this.DisplayName, this.BackgroundColor, this.BackgroundOpacity) = ("Metalama Compile-Time Code", Colors.Gray, 0.15);
        }
    }
}
