/*
 * Supplies global build properties for C# and VB projects by merging the key/value pairs from each
 * non-null imported build-properties source into one immutable dictionary, resolving the source
 * list asynchronously on each request.
 */
using Microsoft.VisualStudio.ProjectSystem.Build;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services.Build;

[ExportBuildGlobalPropertiesProvider(defaultGlobalPropertiesProvider: false)]
[global::Microsoft.VisualStudio.ProjectSystem.AppliesTo("CSharp | VB")]
[Immutable]
internal class SdkStyleGlobalPropertiesProvider : StaticGlobalPropertiesProviderBase
{
    [Import(IsExclusive = false)]
    private AsyncRef<IReadOnlyList<IBuildPropertiesSource>> BuildPropertiesSources { get; set; }

    public override async Task<IImmutableDictionary<string, string>> GetGlobalPropertiesAsync( CancellationToken cancellationToken )
    {
        var buildPropertiesSources = await this.BuildPropertiesSources.GetValueAsync( cancellationToken );
        // Null sources are skipped, and the remaining sources' properties are flattened into one
        // sequence.
        var globalProperties = buildPropertiesSources.Where( x => x != null ).SelectMany( x => x.GetProperties() ).ToArray();
        // CreateRange throws if two sources give the same key with different values.
        return ImmutableDictionary.CreateRange( globalProperties );
    }
}
