using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.VisualStudio.Abstractions.Services.TargetFrameworks;

namespace PostSharp.VisualStudio.Abstractions.Services.Dependencies
{
    /// <summary>
    /// A NuGet package: the library it adds to a project, from the given version on, and the frameworks it has a
    /// variant for.
    /// </summary>
    public sealed class PackageSpec : DependencySpec
    {
        public PackageSpec( string id, Version minVersion, PackageCompatibilitySet compatibility ) : base( id, minVersion )
        {
            this.Compatibility = compatibility;
        }

        public PackageCompatibilitySet Compatibility { get; }
    }

    /// <summary>
    /// The variants of a package, each one built for a set of frameworks.
    /// </summary>
    public sealed class PackageCompatibilitySet
    {
        private readonly IReadOnlyList<LibraryCompatibilitySet> _variants;

        public PackageCompatibilitySet( params LibraryCompatibilitySet[] variants ) => this._variants = variants;

        /// <summary>Whether a project built for each of the given frameworks can use one of the variants.</summary>
        public bool IsCompatible( IEnumerable<FrameworkMoniker> targetFrameworks )
            => targetFrameworks.All( target => this._variants.Any( variant => variant.IsCompatibleWith( target ) ) );
    }
}
