using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;
using PostSharp.VisualStudio.Abstractions.Utils;

namespace PostSharp.VisualStudio.Abstractions.Services.TargetFrameworks
{
    /// <summary>
    /// Represents a target framework moniker (e.g. '.NETFramework,Version=v4.0').
    /// </summary>
    [Immutable]
    public sealed class FrameworkMoniker : IEquatable<FrameworkMoniker>
    {
        /// <summary>
        /// Identifier for frameworks (e.g. '.NETFramework', '.NETStandard').
        /// </summary>
        public string Identifier { get; }

        /// <summary>
        /// Version.
        /// </summary>
        [Reference]
        public Version Version { get; }

        /// <summary>
        /// Profile, or an empty string when there is none.
        /// </summary>
        public string Profile { get; private set; }

        private readonly string _moniker;

        /// <summary>
        /// Whether the profile is matched as a prefix.
        /// </summary>
        private bool _profileCheckStartsWith;

        public FrameworkMoniker(string moniker)
        {
            _moniker = moniker;

            // A null moniker, missing segments, an empty version, or a version with fewer than two
            // or more than four parts all surface as InvalidOperationException, with the original
            // exception as the inner exception. For example, ".NETFramework,Version=v4.0" gives
            // Version 4.0 and an empty profile.
            try
            {
                string[] monikerParts = moniker.Split(',');
                this.Identifier = monikerParts[0];
                string versionSegment = monikerParts[1].Split('=')[1];
                if ( versionSegment[0] == 'v' )
                {
                    versionSegment = versionSegment.Substring(1);
                }
                this.Version = new Version(versionSegment);
                this.Profile = monikerParts.Length > 2 ? monikerParts[2].Split('=')[1] : "";
                InitializeProfile();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException($"Exception thrown while parsing target moniker \"{moniker}\". See the inner exception for details.", e);
            }
        }

        public FrameworkMoniker(string identifier, Version version, string? profile = null)
        {
            this.Identifier = identifier;
            this.Version = version;
            this.Profile = profile ?? "";

            // This text has no "Version=", so it differs from the text of a parsed moniker with
            // the same parts.
            var monikerBuilder = new StringBuilder(32);
            monikerBuilder.Append(identifier);
            monikerBuilder.Append(",v");
            monikerBuilder.Append(version);

            if ( !string.IsNullOrEmpty(profile) )
            {
                monikerBuilder.Append(",Profile=");
                monikerBuilder.Append(profile);
            }

            _moniker = monikerBuilder.ToString();

            InitializeProfile();
        }

        private void InitializeProfile()
        {
            // TrimEnd drops every trailing '*', so Profile never ends with '*' after this. A
            // profile of "*" becomes "", and as a prefix it matches any target profile.
            if ( Profile.EndsWith("*") )
            {
                _profileCheckStartsWith = true;
                Profile = Profile.TrimEnd('*');
            }
        }


        public bool Equals(FrameworkMoniker? other)
        {
            if ( ReferenceEquals(null, other) )
                return false;
            if ( ReferenceEquals(this, other) )
                return true;
            // Equality and hashing use the stored moniker text case-sensitively, not the parsed
            // parts.
            return string.Equals(_moniker, other._moniker);
        }

        public override bool Equals(object obj)
        {
            if ( ReferenceEquals(null, obj) )
                return false;
            if ( ReferenceEquals(this, obj) )
                return true;
            if ( obj.GetType() != GetType() )
                return false;
            return Equals((FrameworkMoniker) obj);
        }

        public override int GetHashCode()
        {
            return _moniker.GetHashCode();
        }

        public static bool operator ==(FrameworkMoniker? left, FrameworkMoniker? right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(FrameworkMoniker? left, FrameworkMoniker? right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            return _moniker;
        }

        /// <summary>
        /// The "*" profile is trimmed to an empty prefix, so these match any profile of the same
        /// identifier at this version or higher. Their moniker text still ends in ",Profile=*".
        /// </summary>
        public static readonly FrameworkMoniker NetFramework35 = new(".NETFramework", new Version(3, 5), "*");
        public static readonly FrameworkMoniker NetFramework40 = new(".NETFramework", new Version(4, 0), "*");
        public static readonly FrameworkMoniker NetFramework45 = new(".NETFramework", new Version(4, 5), "*");
        public static readonly FrameworkMoniker NetFramework46 = new(".NETFramework", new Version(4, 6), "*");
        public static readonly FrameworkMoniker NetCoreApp10 = new(".NETCoreApp", new Version(1, 0), "");
        public static readonly FrameworkMoniker NetCoreApp20 = new(".NETCoreApp", new Version(2, 0), "");
        public static readonly FrameworkMoniker NetStandard13 = new(".NETStandard", new Version(1, 3), "");
        public static readonly FrameworkMoniker NetStandard20 = new(".NETStandard", new Version(2, 0), "");

        /// <summary>
        /// Checks whether this framework can be resolved against the provided reference framework. i.e the target
        /// framework (the project that references the assemblies) can use the assemblies compiled for this framework (the reference
        /// framework).
        /// </summary>
        /// <param name="targetPlatform"></param>
        /// <returns></returns>
        public bool IsCompatibleWith(FrameworkMoniker targetPlatform)
        {
            // Identifier and profile comparisons here ignore case.
            if ( !string.Equals(this.Identifier, targetPlatform.Identifier, StringComparison.OrdinalIgnoreCase) )
            {
                return false;
            }

            // Target framework can use reference assemblies with lower versions.
            if ( this.Version > targetPlatform.Version )
            {
                return false;
            }

            if ( this._profileCheckStartsWith )
            {
                if ( !targetPlatform.Profile.StartsWith(this.Profile, StringComparison.OrdinalIgnoreCase) )
                {
                    return false;
                }
            }
            else
            {
                if ( !string.Equals(this.Profile, targetPlatform.Profile, StringComparison.OrdinalIgnoreCase) )
                {
                    return false;
                }
            }

            // If check will enforce an exact profile, fail if target framework does not exactly match
            if ( this.Profile.EndsWith("*") )
            {
                if ( !string.Equals(this.Profile, targetPlatform.Profile, StringComparison.OrdinalIgnoreCase) )
                {
                    return false;
                }
            }

            // Reference assembly matching target assembly
            return true;
        }
    }

    public static class FrameworkVersionUtils
    {
        private static readonly ConcurrentDictionary<string?, LibraryCompatibilitySet> _targetFrameworksCache =
            new(StringComparer.OrdinalIgnoreCase);

       
        /// <summary>
        /// Parses a framework moniker into the set of frameworks it is compatible with.
        /// For portable profiles, the supported frameworks of the profile are returned.
        /// </summary>
        /// <param name="moniker">A framework moniker (e.g. '.NETFramework,Version=v4.5').</param>
        /// <returns>A <see cref="LibraryCompatibilitySet" /> for the moniker. Results are cached.</returns>

        public static LibraryCompatibilitySet ParseMoniker(string? moniker)
        {
            // Keys compare case-insensitively, so monikers that differ only in case share the
            // first parsed result. A null moniker makes GetOrAdd throw ArgumentNullException. A
            // parse that throws is not cached and is retried on the next call. Under contention
            // the factory may run more than once, but only one result is kept.
            return _targetFrameworksCache.GetOrAdd(moniker, (_) =>
            {
                var frameworkMoniker = new FrameworkMoniker(moniker);
                // The identifier is compared case-sensitively here, unlike in IsCompatibleWith.
                return frameworkMoniker.Identifier == ".NETPortable"
                    ? GetPortableProfileInfo(frameworkMoniker)
                    : new LibraryCompatibilitySet(new[] { frameworkMoniker });
            });
        }

        static LibraryCompatibilitySet GetPortableProfileInfo(FrameworkMoniker moniker)
        {
            var c = new LibraryCompatibilitySet(Array.Empty<FrameworkMoniker>());
            // Due to the design of portable profile's file querying, we can't use msbuild to evaluate the list of supported frameworks in Visual Studio
            // process. So we have to read the xml file directory to get frameworks for the portable profile instead.
            // This inconsistency is fine right now because portable is a really rare case.
            var profileDir =
                $"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}\\Reference Assemblies\\Microsoft\\Framework\\.NETPortable\\v{moniker.Version.Major}.{moniker.Version.Minor}\\Profile\\{moniker.Profile}\\SupportedFrameworks";

            if ( !Directory.Exists(profileDir) )
            {
                TraceUtility.TraceWarning("Directory not found: {0}", profileDir!);
                return LibraryCompatibilitySet.None;
            }

            // An existing directory with no XML files yields an empty set rather than None.
            foreach ( var file in Directory.GetFiles(profileDir, "*.xml") )
            {
                string identifier;
                string profile;
                string minimumVersion;
                try
                {
                    var xDocument = System.Xml.Linq.XDocument.Load(file);
                    var root = xDocument.Element("Framework");
                    identifier = root.AttributeValue("Identifier");
                    profile = root.AttributeValue("Profile");
                    minimumVersion = root.AttributeValue("MinimumVersion");
                }
                catch ( Exception e )
                {
                    TraceUtility.TraceError("Cannot parse file {0}: {1}", file, e.Message);
                    // One unreadable file discards every framework already collected and yields
                    // None for the whole profile.
                    return LibraryCompatibilitySet.None;
                }

                // No trailing '*' is passed, so each supported framework matches only targets with
                // exactly this profile, at MinimumVersion or above.
                var supportedFramework = new FrameworkMoniker(identifier, System.Version.Parse(minimumVersion), profile);
                
                c.Add(supportedFramework);
            }

            return c;
        }

        private static readonly char[] _targetFrameworksSeparators = new[] { ';' };

         public static IEnumerable<string> SplitTargetFrameworksProperty(string? targetFrameworks)
        {
            // Because this is an iterator, the null check and the split run only when the result
            // is enumerated. Null yields nothing, and blank or whitespace-only entries are
            // skipped. For example, "net45; ;netstandard2.0;" gives net45 and netstandard2.0.
            if ( targetFrameworks == null )
                yield break;

            foreach ( var moniker in targetFrameworks.Split(_targetFrameworksSeparators) )
            {
                var trimmedMoniker = moniker.Trim();
                if (trimmedMoniker.Length > 0)
                {
                    yield return trimmedMoniker;
                }
            }
        }
        
        public static string GetDotNetFrameworkMonikerFromVersion(string targetFrameworkVersionPropertyValue)
        {
            // v4.5 --> net45, v4.5.1 --> net451
            return $"net{targetFrameworkVersionPropertyValue.TrimStart('v').Replace(".", "")}";
        }
    }
}
