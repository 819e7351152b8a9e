/*
 * Describes a library build as a hash set of framework monikers, with ready-made single-moniker
 * sets for each library family and platform. A target is compatible when at least one member
 * moniker reports compatibility with it through its own IsCompatibleWith, and ToString lists the
 * members separated by commas.
 */
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.TargetFrameworks;

namespace PostSharp.VisualStudio.Abstractions.Services.Dependencies
{
    /// <summary>
    /// A set of <see cref="FrameworkMoniker"/> based on which a library is compiled, which represents a set of frameworks a particular
    /// library is compatible with.
    /// </summary>
    [Immutable]
    public sealed class LibraryCompatibilitySet : HashSet<FrameworkMoniker>
    {
        /// <summary>
        /// An empty set, so IsCompatibleWith returns false for every target (Any over nothing is
        /// false) and ToString returns an empty string.
        /// </summary>
        public static readonly LibraryCompatibilitySet None = new LibraryCompatibilitySet(new FrameworkMoniker[0]);

        /// <summary>
        /// Each predefined set holds exactly one moniker. The same moniker, such as NetCoreApp10,
        /// backs several names, yet each field is its own instance, so reference equality between
        /// families does not hold.
        /// </summary>
        public static readonly LibraryCompatibilitySet CoreLibraryNetFramework = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetFramework35 });
        public static readonly LibraryCompatibilitySet CoreLibraryNetCoreApp = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetCoreApp10 });
        public static readonly LibraryCompatibilitySet CoreLibraryNetStandard = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetStandard13 });

        public static readonly LibraryCompatibilitySet ModelLibraryNetFramework = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetFramework40 });
        public static readonly LibraryCompatibilitySet ModelLibraryNetCoreApp = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetCoreApp10 });
        public static readonly LibraryCompatibilitySet ModelLibraryNetStandard = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetStandard13 });

        /// <summary>
        /// Caching uses the .NET Core 2.0 and .NET Standard 2.0 monikers, while the other families
        /// use the 1.x ones.
        /// </summary>
        public static readonly LibraryCompatibilitySet CachingLibraryNetFramework = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetFramework46 });
        public static readonly LibraryCompatibilitySet CachingLibraryNetCoreApp20 = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetCoreApp20 });
        public static readonly LibraryCompatibilitySet CachingLibraryNetStandard20 = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetStandard20 });

        public static readonly LibraryCompatibilitySet DiagnosticsLibraryNetFramework = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetFramework40 });
        public static readonly LibraryCompatibilitySet DiagnosticsLibraryNetCoreApp = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetCoreApp10 });
        public static readonly LibraryCompatibilitySet DiagnosticsLibraryNetStandard = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetStandard13 });

        /// <summary>
        /// Threading alone has two .NET Framework sets, one for 4.5 and one for 4.0.
        /// </summary>
        public static readonly LibraryCompatibilitySet ThreadingLibraryNetFramework45 = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetFramework45 });
        public static readonly LibraryCompatibilitySet ThreadingLibraryNetFramework40 = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetFramework40 });
        public static readonly LibraryCompatibilitySet ThreadingLibraryNetCoreApp = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetCoreApp10 });
        public static readonly LibraryCompatibilitySet ThreadingLibraryNetStandard = new LibraryCompatibilitySet(new[] { FrameworkMoniker.NetStandard13 });

        /// <summary>
        /// The HashSet base constructor copies the sequence with the default equality comparer, so
        /// duplicate monikers collapse into one entry and a null argument throws.
        /// </summary>
        public LibraryCompatibilitySet(IEnumerable<FrameworkMoniker> compatibleFrameworks) : base(compatibleFrameworks)
        {
        }

        /// <summary>
        /// Determines whether a library built for this set of frameworks can safely be
        /// consumed by a project targeting <paramref name="targetPlatform"/>.
        /// </summary>
        public bool IsCompatibleWith(FrameworkMoniker targetPlatform)
            => this.Any(supportedPlatform => supportedPlatform.IsCompatibleWith(targetPlatform));

        /// <summary>
        /// For a set holding NetFramework40 and NetStandard13, this yields their two ToString texts
        /// joined by ", ", in the set's enumeration order rather than a guaranteed insertion order.
        /// </summary>
        public override string ToString()
        {
            return string.Join(", ", this.Select(x => x.ToString()));
        }
    }
}
