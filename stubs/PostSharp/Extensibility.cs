// Stand-in for the aspect framework's multicast, message and build-environment types (PostSharp.Extensibility).
// The weaver is not rebuilt: nothing applies these at run time; messages go to the trace.
using System;
using System.Diagnostics;

namespace PostSharp.Extensibility
{
    [Flags]
    public enum MulticastTargets
    {
        Default = 0, Class = 1, Struct = 2, Enum = 4, Delegate = 8, Interface = 16,
        AnyType = Class | Struct | Enum | Delegate | Interface,
        Field = 32, Method = 64, InstanceConstructor = 128, StaticConstructor = 256, Property = 512, Event = 1024,
        AnyMember = Field | Method | InstanceConstructor | StaticConstructor | Property | Event,
        Assembly = 2048, Parameter = 4096, ReturnValue = 8192,
        All = AnyType | AnyMember | Assembly | Parameter | ReturnValue
    }

    public enum MulticastInheritance { None, Strict, Multicast }

    /// <summary>The characteristics of the declarations a multicast attribute targets, in groups; an empty group means any.</summary>
    [Flags]
    public enum MulticastAttributes
    {
        Default = 0,
        Private = 1 << 0, Protected = 1 << 1, Internal = 1 << 2, InternalOrProtected = 1 << 3, Public = 1 << 4,
        AnyVisibility = Private | Protected | Internal | InternalOrProtected | Public,
        Static = 1 << 5, Instance = 1 << 6, AnyScope = Static | Instance,
        Abstract = 1 << 7, NonAbstract = 1 << 8, AnyAbstraction = Abstract | NonAbstract,
        Virtual = 1 << 9, NonVirtual = 1 << 10, AnyVirtuality = Virtual | NonVirtual,
        Managed = 1 << 11, External = 1 << 12, AnyImplementation = Managed | External,
        Literal = 1 << 13, NonLiteral = 1 << 14, AnyLiterality = Literal | NonLiteral,
        CompilerGenerated = 1 << 15, UserGenerated = 1 << 16, AnyGeneration = CompilerGenerated | UserGenerated,
        InParameter = 1 << 17, OutParameter = 1 << 18, RefParameter = 1 << 19, AnyParameter = InParameter | OutParameter | RefParameter,
        All = AnyVisibility | AnyScope | AnyAbstraction | AnyVirtuality | AnyImplementation | AnyLiterality | AnyGeneration | AnyParameter
    }

    public enum SeverityType { None, Verbose, Info, ImportantInfo, CommandLine, Warning, Error, Fatal }

    /// <summary>Base of every attribute that the weaver can multicast to several targets.</summary>
    public abstract class MulticastAttribute : Attribute
    {
        public long AttributeId { get; set; }

        public int AttributePriority { get; set; }

        public MulticastTargets AttributeTargetElements { get; set; }

        public MulticastAttributes AttributeTargetMemberAttributes { get; set; }

        public string? AttributeTargetTypes { get; set; }

        public string? AttributeTargetMembers { get; set; }

        public bool AttributeExclude { get; set; }

        public bool AttributeReplace { get; set; }

        public MulticastInheritance AttributeInheritance { get; set; }
    }

    [AttributeUsage( AttributeTargets.Class, Inherited = true )]
    public sealed class MulticastAttributeUsageAttribute : Attribute
    {
        public MulticastAttributeUsageAttribute() { }

        public MulticastAttributeUsageAttribute( MulticastTargets validOn ) => this.ValidOn = validOn;

        public MulticastTargets ValidOn { get; }

        public MulticastInheritance Inheritance { get; set; }

        public bool AllowMultiple { get; set; }

        public bool PersistMetaData { get; set; }

        public MulticastTargets TargetMemberAttributes { get; set; }
    }

    [AttributeUsage( AttributeTargets.All )]
    public sealed class HasInheritedAttributeAttribute : Attribute
    {
        public HasInheritedAttributeAttribute( long[] ids ) => this.Ids = ids;

        public HasInheritedAttributeAttribute() => this.Ids = Array.Empty<long>();

        public long[] Ids { get; }
    }

    /// <summary>Where a build message points: a member, a location or any other code element.</summary>
    public sealed class MessageLocation
    {
        private MessageLocation( object? codeElement ) => this.CodeElement = codeElement;

        public object? CodeElement { get; }

        public static MessageLocation Of( object? codeElement ) => new( codeElement );

        public override string ToString() => this.CodeElement?.ToString() ?? "";
    }

    /// <summary>Build messages. Without the weaver there is no build to report to: they are traced.</summary>
    public static class Message
    {
        public static void Write( object? location, SeverityType severity, string messageId, string message, params object?[] arguments )
        {
            var text = arguments.Length == 0 ? message : string.Format( message, arguments );
            Trace.WriteLine( $"{severity} {messageId}: {location}: {text}" );
        }
    }

    [AttributeUsage( AttributeTargets.All, AllowMultiple = true )]
    public sealed class SuppressWarningAttribute : MulticastAttribute
    {
        public SuppressWarningAttribute( string messageId ) => this.MessageId = messageId;

        public string MessageId { get; }
    }

    public interface IService
    {
    }

    /// <summary>Tells which aspects a build found on which types.</summary>
    public interface IAspectRepositoryService : IService
    {
        event EventHandler AspectDiscoveryCompleted;

        bool HasAspect( object target, Type aspectType );
    }

    public interface IProject
    {
        T GetService<T>( bool throwIfMissing = false ) where T : class, IService;
    }

    /// <summary>The build environment. Outside a build there is no current project.</summary>
    public static class PostSharpEnvironment
    {
        public static bool IsPostSharpRunning => CurrentProject != null;

        public static IProject? CurrentProject { get; set; }
    }
}

namespace PostSharp.Sdk.Backstage
{
    /// <summary>User-interface services of the build's backstage.</summary>
    public interface IBackstageService
    {
        System.Threading.Tasks.Task<bool> ShowMessageBoxAsync( string message, string title );
    }
}

namespace PostSharp.Extensibility
{
    /// <summary>Receives build messages.</summary>
    public interface IMessageSink
    {
        void Write( string messageId, SeverityType severity, string text );
    }
}

namespace PostSharp.Platform.NetFramework
{
    /// <summary>Sets up the aspect framework's platform services for .NET Framework.</summary>
    public static class NetFrameworkDefaultSystemServices
    {
        public static bool IsInitialized { get; private set; }

        public static void Initialize() => IsInitialized = true;
    }
}

namespace PostSharp.Sdk.User
{
    using System;

    /// <summary>The aspect framework's exception packaging: here it only keeps the application it reports for.</summary>
    public static class ExceptionPackager
    {
        public static string? ApplicationName { get; private set; }

        public static Version? ApplicationVersion { get; private set; }

        public static void SetApplicationInfo( string applicationName, Version? applicationVersion, string? sessionId )
        {
            ApplicationName = applicationName;
            ApplicationVersion = applicationVersion;
        }
    }

    /// <summary>The aspect framework's user settings, kept in the user's registry.</summary>
    public static class UserSettings
    {
        /// <summary>The folder of the aspect framework's files of the user.</summary>
        public static string LocalApplicationDataDirectory
            => System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "PostSharp" );

        /// <summary>Opens a key under the aspect framework's key of the user (or of the machine).</summary>
        public static PostSharp.Platform.IRegistryKey OpenRegistryKey( bool machine, bool writable, string subKeyName )
        {
            var root = machine ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
            var name = @"Software\PostSharp\" + subKeyName;

            return new PostSharp.Platform.RegistryKeyAdapter( writable ? root.CreateSubKey( name ) : root.OpenSubKey( name ) ?? root.CreateSubKey( name ) );
        }

        /// <summary>Starts the aspect framework's settings program, installed beside its library, with the given arguments.</summary>
        public static void StartUiProgram( string arguments, bool startWithElevation )
        {
            var program = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( typeof(UserSettings).Assembly.Location )!, "PostSharp.Settings.exe" );

            if ( !System.IO.File.Exists( program ) )
            {
                throw new System.IO.FileNotFoundException( "The settings program is not installed.", program );
            }

            System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo( program, arguments ) { UseShellExecute = true, Verb = startWithElevation ? "runas" : "" } );
        }

        private const string _keyName = @"Software\PostSharp\UserSettings";
        private const string _latestStartedVsxVersion = "LatestStartedVsxVersion";

        /// <summary>The present time, as the settings compare it with the times they keep.</summary>
        public static DateTime GetCurrentDateTime() => DateTime.UtcNow;

        /// <summary>When the user was last told that a symbol file could not be read.</summary>
        public static DateTime LastSymbolFileErrorTime
        {
            get => DateTime.TryParse( GetValue( nameof(LastSymbolFileErrorTime) ), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var time ) ? time : DateTime.MinValue;
            set => SetValue( nameof(LastSymbolFileErrorTime), value.ToString( "o", System.Globalization.CultureInfo.InvariantCulture ) );
        }

        public static bool VsxWelcomePageDisplayed
        {
            get => GetValue( nameof(VsxWelcomePageDisplayed) ) == bool.TrueString;
            set => SetValue( nameof(VsxWelcomePageDisplayed), value.ToString() );
        }

        /// <summary>Whether the build shows the copyright notices of the aspect framework.</summary>
        public static bool DisplayCopyrightNotices
        {
            get => GetValue( nameof(DisplayCopyrightNotices) ) != bool.FalseString;
            set => SetValue( nameof(DisplayCopyrightNotices), value.ToString() );
        }

        private static string? GetValue( string name )
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( _keyName );

            return key?.GetValue( name ) as string;
        }

        private static void SetValue( string name, string value )
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey( _keyName );
            key.SetValue( name, value );
        }

        public static Version? LatestStartedVsxVersion
        {
            get
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( _keyName );

                return Version.TryParse( key?.GetValue( _latestStartedVsxVersion ) as string, out var version ) ? version : null;
            }
        }

        /// <summary>Records the version of the extension that started, when it is the newest seen.</summary>
        public static void UpdateLatestStartedVsxVersion( Version version )
        {
            if ( LatestStartedVsxVersion == null || version > LatestStartedVsxVersion )
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey( _keyName );
                key.SetValue( _latestStartedVsxVersion, version.ToString() );
            }
        }
    }
}

namespace PostSharp.Sdk
{
    /// <summary>The aspect framework's product.</summary>
    public static class ApplicationInfo
    {
        public static System.Version Version => typeof(ApplicationInfo).Assembly.GetName().Version!;
    }
}

namespace PostSharp.Platform
{
    /// <summary>A registry key, as the aspect framework's platform services give it.</summary>
    public interface IRegistryKey
    {
        object? GetValue( string name, object? defaultValue );

        void SetDWordValue( string name, int value );

        void DeleteValue( string name, bool throwOnMissingValue );

        void Close();
    }

    internal sealed class RegistryKeyAdapter : IRegistryKey
    {
        private readonly Microsoft.Win32.RegistryKey _key;

        public RegistryKeyAdapter( Microsoft.Win32.RegistryKey key ) => this._key = key;

        public object? GetValue( string name, object? defaultValue ) => this._key.GetValue( name, defaultValue );

        public void SetDWordValue( string name, int value ) => this._key.SetValue( name, value, Microsoft.Win32.RegistryValueKind.DWord );

        public void DeleteValue( string name, bool throwOnMissingValue ) => this._key.DeleteValue( name, throwOnMissingValue );

        public void Close() => this._key.Close();
    }
}

namespace PostSharp.Sdk.Extensibility.Licensing
{
    using System.Collections.Generic;

    // Stand-in for the aspect framework's licence managers. The licence keys and their checks belong to the
    // framework and are not rebuilt: no licence is ever found, and a key handed in is never accepted.

    public enum LicenseType { Community, Evaluation, Professional, Ultimate }

    [Flags]
    public enum LicenseSource { None = 0, Registry = 1, Configuration = 2 }

    public sealed class License
    {
        private License( LicenseType licenseType ) => this.LicenseType = licenseType;

        public LicenseType LicenseType { get; }
    }

    /// <summary>A licence as the user or a project registered it.</summary>
    public sealed class LicenseConfiguration
    {
        public License? License { get; }
    }

    /// <summary>The licences of the user.</summary>
    public class SharedUserLicenseManager : IDisposable
    {
        private readonly List<LicenseConfiguration> _userLicenses = new();

        public IReadOnlyList<LicenseConfiguration> UserLicenses => this._userLicenses;

        /// <summary>Raised when the user's licences change.</summary>
        public event EventHandler? Changed;

        /// <summary>Loads the licences that the user registered: none is found.</summary>
        public void LoadUserLicenses() => this._userLicenses.Clear();

        /// <summary>Loads licences from keys: no key is accepted.</summary>
        public void LoadUserLicenses( string[] licenseKeys, LicenseSource source, string sourceDescription, string? sourceFile )
            => this._userLicenses.Clear();

        public void Dispose() { }
    }

    /// <summary>The licence manager of the process, and the shared manager of the user's licences.</summary>
    public class LocalUserLicenseManager
    {
        public static LocalUserLicenseManager Instance { get; private set; } = null!;

        public SharedUserLicenseManager CurrentSharedManager { get; } = new();

        public static void InitializeDirect<T>() where T : LocalUserLicenseManager, new() => Instance ??= new T();
    }
}

namespace PostSharp.Sdk.Collections
{
    using System.Collections.Generic;

    /// <summary>A dictionary that maps each key to the values added under it.</summary>
    public class MultiDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, List<TValue>> _values = new();

        public void Add( TKey key, TValue value )
        {
            if ( !this._values.TryGetValue( key, out var values ) )
            {
                this._values[key] = values = new List<TValue>();
            }

            values.Add( value );
        }

        /// <summary>The values added under the key, or null when none was.</summary>
        public IEnumerable<TValue>? this[ TKey key ] => this._values.TryGetValue( key, out var values ) ? values : null;
    }
}
