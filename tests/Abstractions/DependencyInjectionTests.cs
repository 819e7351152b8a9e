/*
 * Checks the product's dependency-injection wiring by reflection. The first test scans the
 * declared instance properties of the product types for own import attributes and resolves each
 * contract against the registered own services. It fails with a list of the properties that do not
 * match. It then drives one service import through its validate, initialize and assign steps by
 * hand, and checks that starting the package starts the CodeLens hub. The second test does the
 * same for imports of IDE services and compares the results with the test IDE's service table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Metalama.InfoBars;
using PostSharp.VisualStudio.Metalama.Preview;
using PostSharp.VisualStudio.Package.CodeLens;
using PostSharp.VisualStudio.Package.Services.Licencing;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Abstractions;

/// <summary>
/// The first test starts services on the process-wide OwnServiceProvider.Instance. xUnit never runs
/// tests of one collection in parallel with each other.
/// </summary>
[Collection( "Own services" )]
public class DependencyInjectionTests
{
    [Fact]
    public async Task EveryOwnImportFindsItsServiceAndThePackageStartStartsTheServicesThatStartWithIt()
    {
        var services = await TestSupport.OwnServicesAsync();

        // Returns true for IReadOnlyList<> at any depth of first generic arguments:
        // IReadOnlyList<IFoo> and AsyncRef<IReadOnlyList<IFoo>> qualify, AsyncRef<IFoo> does not.
        static bool IsCollection( Type type ) => type.IsGenericType && ( type.GetGenericTypeDefinition() == typeof(IReadOnlyList<>) || IsCollection( type.GetGenericArguments()[0] ) );
        // Strips AsyncRef<> and IReadOnlyList<> wrappers down to the contract, so
        // AsyncRef<IReadOnlyList<IFoo>> becomes IFoo. Any other generic type stops the unwrapping.
        static Type Service( Type type ) => type.IsGenericType && type.GetGenericTypeDefinition() is var d && ( d == typeof(AsyncRef<>) || d == typeof(IReadOnlyList<>) ) ? Service( type.GetGenericArguments()[0] ) : type;
        var productAssemblies = TestSupport.ProductTypes.Select( t => t.Assembly ).ToHashSet();
        // An import is unresolved when its contract comes from a product assembly and either has
        // no registration, or has several while the property is not a list. The contract is the
        // attribute's ContractType, or else the unwrapped property type. MEF and VS imports and
        // contracts from other assemblies are left out.
        var unresolved =
            from type in TestSupport.ProductTypes
            from property in TestSupport.Loadable( () => type.GetProperties( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) )
            from import in TestSupport.Loadable( () => property.GetCustomAttributes<ImportBaseAttribute>().ToArray() )
            where import is not (MefImportAttribute or VsImportAttribute)
            let contract = import.ContractType ?? Service( property.PropertyType )
            where productAssemblies.Contains( contract.Assembly )
            where !( services.TryGetValue( contract, out var implementations ) && ( implementations!.Count == 1 || ( implementations.Count > 1 && IsCollection( property.PropertyType ) ) ) )
            select $"{type}.{property.Name}: {contract}";
        // Each entry reads 'Type.Property: Contract', so a failure names every broken import.
        Assert.Empty( unresolved );

        // An [ImportService] of an own contract finds the own service before it asks the IDE.
        var importedServices = typeof(OpenPreviewMenuCommand).GetNestedType( "ImportedServices", BindingFlags.NonPublic )!;
        var licensing = importedServices.GetProperty( "LicensingService" )!;
        var serviceImport = licensing.GetCustomAttribute<ImportServiceAttribute>()!;
        // Validation and runtime initialization are called by hand, in this order, so the
        // attribute is ready before AssignServiceAsync.
        serviceImport.CompileTimeValidate( new LocationInfo( licensing ) );
        serviceImport.RuntimeInitialize( new LocationInfo( licensing ) );
        // ImportedServices is non-public; the true argument lets Activator use a non-public
        // constructor.
        var instance = (AsyncInitializedObject) Activator.CreateInstance( importedServices, true )!;
        // The token cancels after ten seconds, so a lookup that never completes fails the test
        // instead of hanging it.
        await serviceImport.AssignServiceAsync( instance, new CancellationTokenSource( TimeSpan.FromSeconds( 10 ) ).Token );
        Assert.IsType<LicensingService>( licensing.GetValue( instance ) );

        // The CodeLens hub starts with the package: its endpoint listens.
        var hub = (VsxProjectsNotificationHub) ( await OwnServiceProvider.Instance.GetServiceAsync( typeof(VsxProjectsNotificationHub) ) )!;
        Assert.False( hub.IsStarted );
        // The task is discarded without await. The next assertion holds only if the hub is started
        // in the synchronous part of StartServicesAsync, before its first yield.
        _ = OwnServiceProvider.Instance.StartServicesAsync( CancellationToken.None );
        Assert.True( hub.IsStarted );
    }

    [Fact]
    public async Task AnImportOfAnIdeServiceFindsItInTheServiceProviderThatThePackageHandsOn()
    {
        // The options service has started: its import of the IDE's service provider found the package's provider.
        Assert.NotNull( ( await TestSupport.ServiceAsync<IOptionsService>() ).RegistryKey );

        // The IDE serves IVsInfoBarUIFactory under SVsInfoBarUIFactory and IVsShell under SVsShell.
        var service = new CompileTimeErrorsInfoBarService();

        // Each pair names a non-public imported property and the IDE service type whose GUID keys
        // the test IDE's service table.
        foreach ( var (name, serviceType) in new[] { ("InfoBarFactory", typeof(SVsInfoBarUIFactory)), ("Shell", typeof(SVsShell)) } )
        {
            // The imported properties are declared on the base class, so they are looked up there
            // with non-public instance flags.
            var property = service.GetType().BaseType!.GetProperty( name, BindingFlags.Instance | BindingFlags.NonPublic )!;
            var import = property.GetCustomAttribute<ImportAttribute>()!;
            import.CompileTimeValidate( new LocationInfo( property ) );
            import.RuntimeInitialize( new LocationInfo( property ) );
            await import.AssignServiceAsync( service, new CancellationTokenSource( TimeSpan.FromSeconds( 10 ) ).Token );
            // Assert.Same requires the very object the IDE table holds, not a wrapper or copy.
            Assert.Same( TestSupport.Ide.Services[serviceType.GUID], property.GetValue( service ) );
        }
    }
}
