/*
 * Checks how the C# and Visual Basic language adapters turn declaration descriptions into
 * class-view names. Both adapters name one shared set of declarations: a method, an addition
 * operator, a constructor, an indexer getter and a parameter. Each result is compared with that
 * language's syntax. A second test applies options that hide namespaces and parameters, and checks
 * that a compiler-generated backing field is shown and classified as its property.
 */
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Package.Services.Language.CSharp;
using PostSharp.VisualStudio.Package.Services.Language.VisualBasic;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Package;

public class ClassViewNameTests
{
    /// <summary>
    /// Every declaration below belongs to this type, so every expected name starts with its full
    /// name N.Cache.
    /// </summary>
    private static readonly TypeDeclarationInfo _type = new( "N.Cache", "N", "Cache", new AssemblyDeclarationInfo( "A", default ) );

    private static readonly MethodDeclarationInfo _method =
        new( DeclarationKind.Method, "N.Cache.Get(System.String, System.Int32)", "Get", null, new[] { "System.String", "System.Int32" }, _type );

    private static readonly PropertyDeclarationInfo _indexer = new( "N.Cache.Item(System.Int32)", "Item", null, new[] { "System.Int32" }, _type );

    /// <summary>
    /// Order matters: the second test reads index 3, the indexer getter, straight from this array.
    /// </summary>
    private static readonly DeclarationInfo[] _declarations =
    {
        _method,
        new OperatorDeclarationInfo( "N.Cache.op_Addition(N.Cache, N.Cache)", "op_Addition", null, new[] { "N.Cache", "N.Cache" }, _type, OperatorSemantic.Addition, "N.Cache" ),
        new ConstructorDeclarationInfo( "N.Cache..ctor(System.String)", ".ctor", new[] { "System.String" }, false, _type ),
        new AccessorDeclarationInfo( "N.Cache.get_Item(System.Int32)", "get_Item", null, new[] { "System.Int32" }, _indexer, _type, AccessorSemantic.PropertyGet ),
        new ParameterDeclarationInfo( "N.Cache.Get(System.String, System.Int32)@key", "key", _method )
    };

    [Fact]
    public void EachLanguageNamesDeclarationsInItsOwnSyntax()
    {
        Assert.Equal(
            new[] { "N.Cache.Get(string, int)", "N.Cache.operator +(N.Cache, N.Cache)", "N.Cache.Cache(string)", "N.Cache.this[int].get", "N.Cache.Get(string, int).key" },
            System.Array.ConvertAll( _declarations, d => CSharpLanguageAdapter.Instance.GetClassViewName( d, ClassViewNameOptions.None ) ) );

        Assert.Equal(
            new[] { "N.Cache.Get(String, Integer)", "N.Cache.Operator +(N.Cache, N.Cache)", "N.Cache.New(String)", "N.Cache.Item(Integer).Get", "N.Cache.Get(String, Integer).key" },
            System.Array.ConvertAll( _declarations, d => VisualBasicLanguageAdapter.Instance.GetClassViewName( d, ClassViewNameOptions.None ) ) );
    }

    [Fact]
    public void OptionsHideNamespacesAndParametersAndBackingFieldsShowTheirProperty()
    {
        const ClassViewNameOptions options = ClassViewNameOptions.HideNamespaces | ClassViewNameOptions.HideParameters;

        Assert.Equal( "Cache.Get", CSharpLanguageAdapter.Instance.GetClassViewName( _method, options ) );
        // With HideParameters the indexer loses its (Integer) list but keeps its Get suffix, and
        // HideNamespaces drops the leading N.
        Assert.Equal( "Cache.Item.Get", VisualBasicLanguageAdapter.Instance.GetClassViewName( _declarations[3], options ) );

        // The name has the shape the C# compiler gives an auto-property's backing field; the
        // adapter is expected to show it as property Size and report its kind as Property.
        var backingField = new FieldDeclarationInfo( "N.Cache.<Size>k__BackingField", "<Size>k__BackingField", _type, null );
        Assert.Equal( "N.Cache.Size", CSharpLanguageAdapter.Instance.GetClassViewName( backingField, ClassViewNameOptions.None ) );
        Assert.Equal( DeclarationKind.Property, CSharpLanguageAdapter.Instance.GetDisplayDeclarationKind( backingField ) );
    }
}
