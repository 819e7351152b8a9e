/*
 * Describes an immutable request to add a command to a code element, with flags for adding a
 * can-execute property and a change-notification aspect.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs
{
    [Immutable]
    public class AddCommandSpec : ICodeEnhancementSpec
    {
        public AddCommandSpec( bool addCanExecuteProperty, bool addNotifyPropertyChangedAspect, ICodeElement codeElement )
        {
            AddCanExecuteProperty = addCanExecuteProperty;
            AddNotifyPropertyChangedAspect = addNotifyPropertyChangedAspect;
            CodeElement = codeElement;
        }

        public bool AddCanExecuteProperty { get; }
        
        public bool AddNotifyPropertyChangedAspect { get; }
        
        /// <summary>
        /// Marked as a reference, not a child, in the aggregation model.
        /// </summary>
        [Reference]
        public ICodeElement CodeElement { get; }
    }
}
