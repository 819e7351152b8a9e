// The host stand-in: does the IDE's part of finding the extension's jobs, and no more. It reads the extension
// manifest, loads the assemblies that its assets name, discovers their MEF parts and prints each export
// (contract → part), then prints each package's registrations (tool windows, option pages, menu resource).
// What fails to load is printed with its error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.VisualStudio.Composition;
using Microsoft.VisualStudio.Shell;

namespace HostStandIn;

internal static class Program
{
    private static readonly XNamespace _vsx = "http://schemas.microsoft.com/developer/vsx-schema/2011";
    private static readonly XNamespace _design = "http://schemas.microsoft.com/developer/vsx-schema-design/2011";

    private static int Main( string[] args )
    {
        var manifestPath = args.Length > 0 ? args[0] : "PostSharp.VisualStudio.Package/source.extension.vsixmanifest";
        var assets = XDocument.Load( manifestPath ).Descendants( _vsx + "Asset" )
            .Select( a => (Type: (string) a.Attribute( "Type" )!, Assembly: (string) a.Attribute( _design + "ProjectName" )!) )
            .ToList();

        var discovery = PartDiscovery.Combine(
            new AttributedPartDiscoveryV1( Resolver.DefaultInstance ),
            new AttributedPartDiscovery( Resolver.DefaultInstance, isNonPublicSupported: true ) );

        foreach ( var asset in assets )
        {
            Console.WriteLine( $"{asset.Type}: {asset.Assembly}" );

            Assembly assembly;

            try
            {
                assembly = Assembly.Load( asset.Assembly );
            }
            catch ( Exception e )
            {
                Console.WriteLine( $"  cannot load: {e.Message}" );

                continue;
            }

            var types = GetLoadableTypes( assembly );

            if ( asset.Type == "Microsoft.VisualStudio.VsPackage" )
            {
                foreach ( var package in types.Where( t => typeof(AsyncPackage).IsAssignableFrom( t ) && !t.IsAbstract ) )
                {
                    PrintRegistrations( package );
                }
            }
            else
            {
                var parts = discovery.CreatePartsAsync( types ).GetAwaiter().GetResult();

                foreach ( var part in parts.Parts )
                {
                    foreach ( var export in part.ExportedTypes )
                    {
                        Console.WriteLine( $"  export {export.ContractName} → {part.Type.FullName}" );
                    }

                    foreach ( var member in part.ExportingMembers )
                    {
                        foreach ( var export in member.Value )
                        {
                            Console.WriteLine( $"  export {export.ContractName} → {part.Type.FullName}.{member.Key.Name}" );
                        }
                    }
                }

                foreach ( var error in parts.DiscoveryErrors )
                {
                    Console.WriteLine( $"  discovery error: {error.Message} {error.InnerException?.Message}" );
                }
            }
        }

        return 0;
    }

    /// <summary>The types of the assembly that load; each one that does not is printed with its error.</summary>
    private static IReadOnlyList<Type> GetLoadableTypes( Assembly assembly )
    {
        Type?[] types;

        try
        {
            types = assembly.GetTypes();
        }
        catch ( ReflectionTypeLoadException e )
        {
            foreach ( var error in e.LoaderExceptions.Select( x => x.Message ).Distinct() )
            {
                Console.WriteLine( $"  type load error: {error}" );
            }

            types = e.Types;
        }

        return types.Where( t => t != null && CanSetUp( t ) ).ToList()!;
    }

    /// <summary>
    /// Whether the runtime can lay out the type (under Mono, no type built on WPF can); the compiler's own nested
    /// types are left out of what is printed.
    /// </summary>
    private static bool CanSetUp( Type type )
    {
        try
        {
            return typeof(object).IsAssignableFrom( type );
        }
        catch ( TypeLoadException e )
        {
            if ( !type.FullName!.Contains( "<" ) )
            {
                Console.WriteLine( $"  type load error: {type.FullName}: {e.Message}" );
            }

            return false;
        }
    }

    /// <summary>
    /// Prints the package's <c>Provide*</c> registrations from their metadata, as the IDE's registration tool reads
    /// them: the attributes are not constructed, because some of their constructors need WPF.
    /// </summary>
    private static void PrintRegistrations( Type package )
    {
        Console.WriteLine( $"  package {package.FullName} {{{package.GetCustomAttribute<GuidAttribute>()?.Value}}}" );

        foreach ( var attribute in package.GetCustomAttributesData().Where( a => a.AttributeType.Name.StartsWith( "Provide" ) ) )
        {
            var arguments = attribute.ConstructorArguments.Select( a => a.Value is Type type ? type.FullName : a.Value );
            Console.WriteLine( $"    {attribute.AttributeType.Name.Replace( "Attribute", "" )} {string.Join( ", ", arguments )}" );
        }
    }
}
