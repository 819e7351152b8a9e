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

    [Flags]
    public enum MulticastAttributes { Default = 0, Public = 1, Protected = 2, Internal = 4, Private = 8, Static = 16, Instance = 32, All = 63 }

    public enum SeverityType { None, Verbose, ImportantInfo, CommandLine, Information, Warning, Error, Fatal }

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
        private const string _keyName = @"Software\PostSharp\UserSettings";
        private const string _latestStartedVsxVersion = "LatestStartedVsxVersion";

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
