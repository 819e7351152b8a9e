/*
 * Keeps options as strings read from a registry subkey named after the concrete class, and turns
 * properties marked with the nested aspect into typed views over that dictionary. A read-only
 * instance hands out one editable clone through GetEditable, and the two point at each other
 * through _peer. Property setters work only on the clone; Save writes the clone's values to the
 * registry, copies them into the original under a write lock and raises Changed on both.
 * InitializeAsync has to run before Values holds anything read from the registry.
 */
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PostSharp.Settings.Abstractions;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Profiling;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Package.Services.Configuration
{
    /// <summary>
    /// A set of options that can be read or edited.
    /// </summary>
    [Synchronized]
    internal abstract partial class Options : AsyncInitializedObject, IOptions
    {
        // Each options class keeps its values under a subkey named after the class.
        string directory => this.GetType().Name;
        /// <summary>
        /// On the original this is the cached editable clone; on the clone it is the original, so
        /// Save can push values back and repeated GetEditable calls return the same clone.
        /// </summary>
        Options _peer;

        [Import]
        protected IOptionsService OptionsService { get; private set; }

        [MainThreadPerformanceMonitorAspect]
        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Opened read-only; when the subkey does not exist nothing is loaded, so every
            // intercepted property returns its DefaultValue.
            using (var subKey = this.OptionsService.RegistryKey.OpenSubKey(this.directory, false))
            {
                if (subKey != null)
                {
                    foreach (var name in subKey.GetValueNames())
                    {
                        // Registry values of other kinds are skipped, since the property aspect
                        // only parses strings.
                        if (subKey.GetValue(name) is string value)
                        {
                            this.Values.Add(name, value);
                        }
                    }
                }
            }

            return Task.CompletedTask;
        }

        public bool IsEditable { get; private set; }

        [Child]
        public AdvisableDictionary<string, string> Values { get; set; } = new();

        public virtual IOptions GetEditable()
        {
            if (this.IsEditable)
                return this;

            if (this._peer == null)
            {
                // MemberwiseClone copies field references, so InitializeClone must give the clone
                // its own dictionary and event list or edits and subscribers would be shared with
                // the original.
                this._peer = (Options)this.MemberwiseClone();
                this._peer.InitializeClone(this);
            }

            return this._peer;
        }

        [MainThreadPerformanceMonitorAspect]
        void InitializeClone(Options original)
        {
            this.Values = new AdvisableDictionary<string, string>(original.Values);
            this.IsEditable = true;
            this.Changed = null;
            this._peer = original;
        }

        public event EventHandler Changed;

        public void Save()
        {
            if (!IsEditable) throw new InvalidOperationException("Trying to save not editable options.");

            // Opened for writing, or created when this is the first save for this options class.
            var subKey = OptionsService.RegistryKey.OpenSubKey(directory, true)
                         ?? OptionsService.RegistryKey.CreateSubKey(directory);
            if (subKey != null)
            {
                foreach (var key in Values)
                {
                    subKey.SetValue(key.Key, key.Value, RegistryValueKind.String);
                }
            }

            var access = ConcurrentAccessToken.Null;
            try
            {
                // The original is [Synchronized], so its dictionary is written under a write
                // access token that the finally block completes even if a Changed handler throws.
                this._peer.AcquireAccess(ObjectAccessLevel.Write, ref access);
                foreach (var key in this.Values)
                {
                    // Copies key by key, so keys present only in the original keep their values.
                    this._peer.Values[key.Key] = key.Value;
                }
                // The clone's subscribers are notified before the original's.
                this.RaiseChanged();
                this._peer.RaiseChanged();
            }
            finally
            {
                access.Complete();
            }
        }

        void RaiseChanged()
        {
            // Copying the delegate to a local keeps a handler that unsubscribes concurrently from
            // causing a null invocation.
            var handler = this.Changed;
            handler?.Invoke(this, EventArgs.Empty);
        }

        [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "Threading")]
        [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, typeof(MainThreadPerformanceMonitorAspect))]
        [MulticastAttributeUsage(MulticastTargets.Property, Inheritance = MulticastInheritance.Multicast, AllowMultiple = false)]
        [LinesOfCodeAvoided(2)]
        [PSerializable]
        internal sealed class OptionsPropertyAttribute : LocationInterceptionAspect
        {
            /// <summary>
            /// Properties carrying an import attribute are not intercepted, so they keep their own
            /// initializers.
            /// </summary>
            public override bool CompileTimeValidate(LocationInfo locationInfo)
            {
                // Some options may not be strings and hence not initializable. We allow to skip the initialization if LocationInfo 
                // has the Import attribute (this is how we discriminate properties with custom initializers).
                return !locationInfo.MemberInfo.IsDefined(typeof(ImportBaseAttribute), true);

            }

            public override void CompileTimeInitialize(LocationInfo targetLocation, AspectInfo aspectInfo)
            {
                // A value-type property with no DefaultValue gets the type's default, e.g. int
                // gives 0 and bool gives false, so OnGetValue never hands null to a value-type
                // getter.
                if (this.DefaultValue == null && targetLocation.LocationType.IsValueType)
                {
                    if (this.DefaultValue == null)
                    {
                        this.DefaultValue = Activator.CreateInstance(targetLocation.LocationType);
                    }
                }
            }

            public object DefaultValue { get; set; }

            public override void OnGetValue(LocationInterceptionArgs args)
            {
                // Enums parse case-insensitively, so "verbose" matches Verbose; other types go
                // through Convert.ChangeType with the invariant culture, so "1.5" becomes 1.5
                // whatever the user's locale. A string that fails to convert is ignored and no
                // value is assigned here.
                if (((Options)args.Instance).Values.TryGetValue(args.LocationName, out var value) && value != null)
                {
                    try
                    {
                        var locationType = args.Location.LocationType;
                        if (locationType.IsEnum)
                            args.Value = Enum.Parse(locationType, value, true);
                        else
                            args.Value = Convert.ChangeType(value, locationType, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    args.Value = this.DefaultValue;
                }
            }

            public override void OnSetValue(LocationInterceptionArgs args)
            {
                var options = (Options)args.Instance;
                // Only the clone from GetEditable accepts writes.
                if (!options.IsEditable)
                    throw new InvalidOperationException();

                if (!options.Values.TryGetValue(args.LocationName, out var oldValue))
                {
                    // A missing key is compared against the default's string form, so setting a
                    // bool whose default is false to false gives "False" both times and is not
                    // reported.
                    oldValue = Convert.ToString(this.DefaultValue, CultureInfo.InvariantCulture);
                }

                var newValue = Convert.ToString(args.Value, CultureInfo.InvariantCulture);
                options.Values[args.LocationName] = newValue;

                if (oldValue == null || oldValue != newValue)
                {
                    // Reports a string of the form TypeName.PropertyName=NewValue.
                    SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage(
                        args.Instance.GetType().Name + "." + args.LocationName + "=" + newValue);
                }
            }
        }
    }
}
