/*
 * Maps a Visual Studio code model element to a text buffer range by choosing a specialized locator
 * from the element's kind. The constructor builds every locator once, and the parser-based ones
 * share the same parser. Each lookup then runs through a single switch in GetCodeLocation.
 */
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    [Immutable]
    internal class CodeLocator : ICodeLocator
    {
        [Child]
        private readonly MethodCodeLocator _methodCodeLocator;
        [Child]
        private readonly OperatorCodeLocator _operatorCodeLocator;
        [Child]
        private readonly PropertyCodeLocator _propertyCodeLocator;
        [Child]
        private readonly EventCodeLocator _eventCodeLocator;
        [Child]
        private readonly AccessorCodeLocator _accessorCodeLocator;
        [Child]
        private readonly DefaultCodeLocator _defaultCodeLocator;
        [Child]
        private readonly ImportCodeLocator _importCodeLocator = new ImportCodeLocator();
        
        /// <summary>
        /// The method, operator, property, accessor and event locators all receive the same parser
        /// instance. The import locator is created in its field initializer and takes no parser.
        /// </summary>
        public CodeLocator( BaseCodeParser parser )
        {
            _methodCodeLocator = new MethodCodeLocator( parser );
            _operatorCodeLocator = new OperatorCodeLocator( parser );
            _propertyCodeLocator = new PropertyCodeLocator( parser );
            _accessorCodeLocator = new AccessorCodeLocator( parser );
            // The fallback locator takes the navigate part of the element rather than a parser.
            _defaultCodeLocator = new DefaultCodeLocator( vsCMPart.vsCMPartNavigate );
            _eventCodeLocator = new EventCodeLocator( parser );
        }

        public TextBufferRange GetCodeLocation( CodeElement codeElement )
        {
            // Function elements are split further by FunctionKind, and every other element kind
            // maps straight to one locator.
            switch ( codeElement.Kind )
            {
                case vsCMElement.vsCMElementFunction:
                    // A Kind of vsCMElementFunction means the element can be read as a
                    // CodeFunction, which exposes FunctionKind.
                    var codeFunction = (CodeFunction) codeElement;
                    // Operators and property get/set accessors have their own locators. Any other
                    // function kind, such as an ordinary method, goes to the method locator.
                    if ( codeFunction.FunctionKind == vsCMFunction.vsCMFunctionOperator )
                    {
                        return _operatorCodeLocator.GetCodeLocation( codeElement );
                    }
                    else if ( codeFunction.FunctionKind == vsCMFunction.vsCMFunctionPropertyGet || codeFunction.FunctionKind == vsCMFunction.vsCMFunctionPropertySet )
                    {
                        return _accessorCodeLocator.GetCodeLocation( codeElement );
                    }
                    else
                    {
                        return _methodCodeLocator.GetCodeLocation( codeElement );
                    }
                case vsCMElement.vsCMElementProperty:
                    return _propertyCodeLocator.GetCodeLocation( codeElement );
                case vsCMElement.vsCMElementEvent:
                    return _eventCodeLocator.GetCodeLocation( codeElement );
                case vsCMElement.vsCMElementImportStmt:
                    return _importCodeLocator.GetCodeLocation( codeElement );
                // Any kind not listed above, such as a class or field, uses the navigate-part
                // fallback.
                default:
                    return _defaultCodeLocator.GetCodeLocation( codeElement );
            }
        }
    }
}
