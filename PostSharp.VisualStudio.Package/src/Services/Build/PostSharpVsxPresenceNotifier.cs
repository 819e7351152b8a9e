/*
 * Reports one fixed build property carrying the extension version, and records that same version
 * in user settings as the latest started one.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using PostSharp.Settings.Profiling;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.Services.Build
{
    [Immutable]
    [OwnExport( typeof(IBuildPropertiesSource) )]
    internal class PostSharpVsxPresenceNotifier : IBuildPropertiesSource
    {
        /// <summary>
        /// Built once and frozen, so every GetProperties call returns this same shared instance.
        /// </summary>
        private static readonly ImmutableDictionary<string, string> _properties = new Dictionary<string, string> {{ "PostSharpVsixVersion", "2026.0.2.0" }}.ToImmutableDictionary();

        [MainThreadPerformanceMonitor]
        public static void UpdateLatestStartedVsxVersion()
        {
            // Must match the version in the property above.
            UserSettings.UpdateLatestStartedVsxVersion( Version.Parse( "2026.0.2.0" ) );
        }

        public IReadOnlyDictionary<string, string> GetProperties() => _properties;
    }
}
