/*
 * Turns a property with a private setter into a service import that fills itself on demand. At
 * build time CompileTimeValidate checks the property and sorts it into one of four kinds: a single
 * service or an IReadOnlyList of services, each either plain or wrapped in AsyncRef. It also works
 * out the element type and ContractType. The four selector methods each yield the property only
 * for their own kind, so one getter advice is woven per property. That advice reads the stored
 * value and, when it is empty, gets it through the subclass's abstract lookups, may cache it in
 * the static _services map, and writes it back. If AddAsyncAutoInitializedLocation was called,
 * RuntimeInitialize registers the aspect with AsyncInitializedObject, and the nested Serializer
 * carries the build-time results over to run time.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, typeof(AsyncInitializedObjectAspect))]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "Threading")]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "DataBinding")]
    [AttributeUsage(AttributeTargets.Property)]
    [Serializer(typeof(Serializer))]
    public abstract class ImportBaseAttribute : LocationLevelAspect
    {
        /// <summary>
        /// Set only by AddAsyncAutoInitializedLocation and read only by RuntimeInitialize;
        /// Serializer carries it across, so a value set before serialization still takes effect.
        /// </summary>
        private bool _autoInitialize;
        /// <summary>
        /// Keyed by the property type (T, IReadOnlyList&lt;T&gt;, AsyncRef&lt;T&gt;), not by
        /// ContractType. A single-service import whose contract differs from its type, or whose
        /// lookup finds nothing, is not cached here, and a failed lookup is not cached because
        /// GetOrAdd rethrows.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, object> _services = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// Set in CompileTimeValidate when the property type is a constructed AsyncRef&lt;&gt;; it
        /// picks between the sync and async selectors.
        /// </summary>
        protected bool IsAsyncRefLocationType { get; private set; }

        /// <summary>
        /// True when the declaring type derives from AsyncInitializedObject; it is passed to every
        /// AsyncRef that the async advices create.
        /// </summary>
        protected bool IsAsyncInitializedDeclaringType { get; private set; }

        /// <summary>
        /// Looked up in place of the property type; if no constructor argument gave one,
        /// CompileTimeValidate sets it to the element type, e.g. IFoo for
        /// AsyncRef&lt;IReadOnlyList&lt;IFoo&gt;&gt;.
        /// </summary>
        public Type ContractType { get; private set; }

        /// <summary>
        /// When true, a null service or an empty list is accepted instead of raising
        /// ServiceNotFoundException.
        /// </summary>
        public bool IsOptional { get; set; }

        /// <summary>
        /// Validation uses this flag twice: a lazy import must be an AsyncRef, and an AsyncRef in
        /// an AsyncInitializedObject is allowed only when lazy.
        /// </summary>
        public bool IsLazy { get; set; }

        protected ImportBaseAttribute(Type contractType)
        {
            this.ContractType = contractType;
        }

        protected ImportBaseAttribute() { }

        /// <summary>
        /// Sets nothing; every field value comes from Serializer.DeserializeFields.
        /// </summary>
        protected ImportBaseAttribute(PortableFormatterConstructorContext context) { }

        /// <summary>
        /// Subclasses supply the actual lookups; ThrowIfNotFoundAndNotOptional treats a null result
        /// or a list left empty as not found.
        /// </summary>
        protected abstract Task<object> GetServiceCoreAsync(CancellationToken cancellationToken);

        protected abstract Task GetServicesCoreAsync(IList list, CancellationToken cancellationToken);

        protected abstract object GetServiceCore();

        protected abstract void GetServicesCore(IList list);


        /// <summary>
        /// Not serialized, so it is null until RuntimeInitialize runs; the advices and
        /// AssignServiceAsync read it only after that.
        /// </summary>
        [field: PNonSerialized]
        public LocationInfo TargetLocation { get; private set; }

        /// <summary>
        /// Only raises a flag, so it must run before RuntimeInitialize, which is the one place the
        /// flag is read.
        /// </summary>
        protected void AddAsyncAutoInitializedLocation()
        {
            this._autoInitialize = true;
        }

        public override void RuntimeInitialize(LocationInfo locationInfo)
        {
            this.TargetLocation = locationInfo;
            if (this._autoInitialize)
            {
                // TargetLocation is assigned first so the registered aspect can already write the
                // property in AssignServiceAsync.
                AsyncInitializedObject.AddAutoInitializeLocation(this);
            }
        }

        /// <summary>
        /// Service type after AsyncRef and IReadOnlyList are stripped off; AssignServiceAsync uses
        /// it to build the list type at run time.
        /// </summary>
        private Type _interfaceType;
        /// <summary>
        /// True for IReadOnlyList&lt;&gt; imports, plain or inside AsyncRef; it also picks the
        /// selector.
        /// </summary>
        private bool _isCollection;

        public override bool CompileTimeValidate(LocationInfo locationInfo)
        {
            // Collects the two ExplicitlySynchronized errors so that both can be reported; every
            // later check returns false straight away.
            var success = true;

            if (!base.CompileTimeValidate(locationInfo))
            {
                return false;
            }

            var propertyInfo = locationInfo.PropertyInfo;

            var isExplicitlySynchronizedProperty = propertyInfo.IsDefined(typeof(ExplicitlySynchronizedAttribute));
            var isExplicitlySynchronizedDeclaringType = propertyInfo.DeclaringType.IsDefined(typeof(ExplicitlySynchronizedAttribute));

            if (!isExplicitlySynchronizedProperty && !isExplicitlySynchronizedDeclaringType)
            {
                Message.Write(locationInfo, SeverityType.Error, "MY022",
                    $"{propertyInfo} property or its declaring type {propertyInfo.DeclaringType} must be marked with {nameof(ExplicitlySynchronizedAttribute)}.");
                success = false;
            }

            if (isExplicitlySynchronizedProperty & isExplicitlySynchronizedDeclaringType)
            {
                Message.Write(locationInfo, SeverityType.Error, "MY023",
                    $"{propertyInfo} property doesn't need to be marked with {nameof(ExplicitlySynchronizedAttribute)} when its declaring type {propertyInfo.DeclaringType} is marked with {nameof(ExplicitlySynchronizedAttribute)}.");
                success = false;
            }

            // Both accessors are required because the advice reads the location and then writes
            // the found service back into it.
            if (propertyInfo.GetMethod == null || propertyInfo.SetMethod == null)
            {
                Message.Write(locationInfo, SeverityType.Error, "MY008", $"{locationInfo} must have a getter and a setter.");
                return false;
            }

            // Let's not support protected or public setters.
            if (!propertyInfo.SetMethod.IsPrivate)
            {
                Message.Write(locationInfo, SeverityType.Error, "MY009", $"The setter of {locationInfo} must be private.");
                return false;
            }

            // We don't support Lazy<> because we don't want to export them as constructed generic contracts as per
            // https://github.com/microsoft/vs-mef/blob/main/doc/exports.md#constructed-generic-type-contracts
            if (locationInfo.LocationType.IsConstructedGenericType && locationInfo.LocationType.GetGenericTypeDefinition() == typeof(Lazy<>))
            {
                Message.Write(locationInfo, SeverityType.Error, "MY001", $"{locationInfo} cannot be of type Lazy.");
                return false;
            }

            if (locationInfo.LocationType.IsArray)
            {
                Message.Write(locationInfo, SeverityType.Error, "MY002", $"{locationInfo} cannot be of type Array. Use IReadOnlyList<>.");
                return false;
            }

            if (locationInfo.DeclaringType.IsDefined(typeof(PSerializableAttribute)) || locationInfo.DeclaringType.IsSerializable)
            {
                Message.Write(locationInfo, SeverityType.Error, "MY010", $"{locationInfo}: cannot have an import in a serialized type.");
                return false;
            }

            // Worked out here and serialized, since the async advices pass it to AsyncRef at run
            // time, when no validation runs.
            this.IsAsyncInitializedDeclaringType = typeof(AsyncInitializedObject).IsAssignableFrom(locationInfo.DeclaringType);

            this.IsAsyncRefLocationType =
                locationInfo.LocationType.IsConstructedGenericType
                && locationInfo.LocationType.GetGenericTypeDefinition() == typeof(AsyncRef<>);

            // An AsyncInitializedObject receives its imports through AssignServiceAsync, so
            // AsyncRef there is allowed only for a lazy import.
            if (this.IsAsyncInitializedDeclaringType && this.IsAsyncRefLocationType && !this.IsLazy)
            {
                Message.Write(locationInfo, SeverityType.Error, "MY013",
                    $"{locationInfo}: should not be of type AsyncRef because the declaring type derives from {nameof(AsyncInitializedObject)} and the dependency is not lazy.");
                return false;
            }

            if (this.IsLazy && !this.IsAsyncRefLocationType)
            {
                Message.Write(locationInfo, SeverityType.Error, "MY014",
                    $"{locationInfo}: must of type AsyncRef because dependency is lazy.");
            }

            // Example: for AsyncRef<IReadOnlyList<IFoo>> this yields IReadOnlyList<IFoo>, and the
            // next check turns it into IFoo with _isCollection true.
            this._interfaceType = this.IsAsyncRefLocationType
                ? locationInfo.LocationType.GetGenericArguments()[0]
                : locationInfo.LocationType;

            // Tested after AsyncRef is unwrapped, so AsyncRef<int> is rejected as well; the
            // advices constrain T to class.
            if (this._interfaceType.IsValueType)
            {
                Message.Write(locationInfo, SeverityType.Error, "MY007", $"{locationInfo} cannot be of a value type.");
                return false;
            }

            if (this._interfaceType.IsConstructedGenericType && this._interfaceType.GetGenericTypeDefinition() == typeof(IReadOnlyList<>))
            {
                this._isCollection = true;
                this._interfaceType = this._interfaceType.GetGenericArguments()[0];
            }

            // An explicit contract from the constructor is kept; otherwise the element type is
            // used, which also makes the sync single-service cache apply.
            if (this.ContractType == null)
            {
                this.ContractType = this._interfaceType;
            }

            return success;
        }

        // To optimize the amount of code, we define 4 pointcuts that reflect the 4 scenarios (sync/async x collection/ref).
        // We then generate only the corresponding aspect.

        private IEnumerable<LocationInfo> GetSyncSingletonLocation(LocationInfo target)
        {
            // All four selectors test the same two flags, so each validated property is yielded by
            // exactly one of them and gets exactly one advice.
            if (!this.IsAsyncRefLocationType && !this._isCollection)
            {
                yield return target;
            }
        }

        private IEnumerable<LocationInfo> GetSyncCollectionLocation(LocationInfo target)
        {
            if (!this.IsAsyncRefLocationType && this._isCollection)
            {
                yield return target;
            }
        }

        private IEnumerable<LocationInfo> GetAsyncSingletonLocation(LocationInfo target)
        {
            if (this.IsAsyncRefLocationType && !this._isCollection)
            {
                yield return target;
            }
        }

        private IEnumerable<LocationInfo> GetAsyncCollectionLocation(LocationInfo target)
        {
            if (this.IsAsyncRefLocationType && this._isCollection)
            {
                yield return target;
            }
        }

        [MethodPointcut(nameof(GetSyncSingletonLocation))]
        [OnLocationGetValueAdvice]
        [DebuggerAspectMethod]
        [LocationInterceptionAdviceOptimization(LocationInterceptionAdviceOptimizations.AllOptimizations)]
        public void OnGetValue<T>(
            [This] object instance,
            [Binding] ILocationBinding<T> locationBinding,
            [LocationValue] out T value)
            where T : class
        {
            // Reads the stored value through the binding, so the advice does not call itself
            // again.
            value = locationBinding.GetValue(ref instance, Arguments.Empty);

            // Null means not filled yet; once a value is written back, later gets skip the lookup.
            // An optional import that found nothing stays null, so each get repeats the lookup.
            if (value == null)
            {
                // Only a found service whose contract is the property type is shared through the
                // cache. The lookup may still run more than once under a race, but only one
                // result is kept.
                var isShared = this.ContractType == typeof(T);

                // A null entry never counts as a hit; in practice nothing null is added, because
                // only non-null results reach GetOrAdd.
                if (isShared && _services.TryGetValue(typeof(T), out var existingValue) && existingValue != null)
                {
                    value = (T)existingValue;
                }
                else
                {
                    value = this.GetService<T>();

                    if (isShared && value != null)
                    {
                        // GetOrAdd returns whatever another thread stored first, so callers racing
                        // here all end up with the same instance.
                        value = (T)_services.GetOrAdd(typeof(T), value);
                    }
                }

                locationBinding.SetValue(ref instance, Arguments.Empty, value);
            }
        }

        [MethodPointcut(nameof(GetAsyncSingletonLocation))]
        [OnLocationGetValueAdvice]
        [DebuggerAspectMethod]
        [LocationInterceptionAdviceOptimization(LocationInterceptionAdviceOptimizations.AllOptimizations)]
        public void OnGetAsyncValue<T>(
            [This] object instance,
            [Binding] ILocationBinding<AsyncRef<T>> locationBinding,
            [LocationValue] out AsyncRef<T> value)
            where T : class
        {
            value = locationBinding.GetValue(ref instance, Arguments.Empty);

            // IsNull marks an AsyncRef that has not been assigned; a filled one is returned as it
            // is.
            if (value.IsNull)
            {
                var type = typeof(AsyncRef<T>);

                // The key is only AsyncRef<T>, so every async single import of that property type
                // shares the first AsyncRef created, with that import's contract and declaring
                // type.
                if (_services.TryGetValue(type, out var existingValue))
                {
                    value = (AsyncRef<T>)existingValue;
                }
                else
                {
                    // GetOrAdd may run the factory on more than one thread, and each run starts a
                    // lookup task, but only the stored AsyncRef is returned. The AsyncRef is
                    // stored before its task finishes, so it stays cached whatever the task's
                    // outcome.
                    value = (AsyncRef<T>)_services.GetOrAdd(type, _ => new AsyncRef<T>(this.GetServiceAsync<T>(ApplicationClosingCancellation.Token), this.TargetLocation.DeclaringType, this.IsAsyncInitializedDeclaringType));
                }

                locationBinding.SetValue(ref instance, Arguments.Empty, value);
            }
        }

        [MethodPointcut(nameof(GetSyncCollectionLocation))]
        [OnLocationGetValueAdvice]
        [DebuggerAspectMethod]
        [LocationInterceptionAdviceOptimization(LocationInterceptionAdviceOptimizations.AllOptimizations)]
        public void OnGetCollectionValue<T>(
            [This] object instance,
            [Binding] ILocationBinding<IReadOnlyList<T>> locationBinding,
            [LocationValue] out IReadOnlyList<T> value)
            where T : class
        {
            value = locationBinding.GetValue(ref instance, Arguments.Empty);

            if (value == null)
            {
                var type = typeof(IReadOnlyList<T>);

                // The key is IReadOnlyList<T>, so collection imports of the same element type
                // share one list, and an optional empty list is cached as well.
                if (_services.TryGetValue(type, out var existingValue))
                {
                    value = (IReadOnlyList<T>)existingValue;
                }
                else
                {
                    // GetServices runs synchronously inside the factory; if it throws, GetOrAdd
                    // rethrows and nothing is stored, so the next get tries again.
                    value = (IReadOnlyList<T>)_services.GetOrAdd(type, _ => this.GetServices<T>());
                }


                locationBinding.SetValue(ref instance, Arguments.Empty, value);
            }
        }

        [MethodPointcut(nameof(GetAsyncCollectionLocation))]
        [OnLocationGetValueAdvice]
        [DebuggerAspectMethod]
        [LocationInterceptionAdviceOptimization(LocationInterceptionAdviceOptimizations.AllOptimizations)]
        public void OnGetAsyncCollectionValue<T>(
            [This] object instance,
            [Binding] ILocationBinding<AsyncRef<IReadOnlyList<T>>> locationBinding,
            [LocationValue] out AsyncRef<IReadOnlyList<T>> value)
            where T : class
        {
            value = locationBinding.GetValue(ref instance, Arguments.Empty);

            if (value.IsNull)
            {
                Type type = typeof(AsyncRef<IReadOnlyList<T>>);

                if (_services.TryGetValue(type, out var existingValue))
                {
                    value = (AsyncRef<IReadOnlyList<T>>)existingValue;
                }
                else
                {
                    // Same scheme as the async single case: the AsyncRef wraps a running task and
                    // is cached as soon as it is created.
                    value = (AsyncRef<IReadOnlyList<T>>)_services.GetOrAdd(type, _ => new AsyncRef<IReadOnlyList<T>>(this.GetServicesAsync<T>(ApplicationClosingCancellation.Token), this.TargetLocation.DeclaringType, this.IsAsyncInitializedDeclaringType));
                }

                locationBinding.SetValue(ref instance, Arguments.Empty, value);
            }
        }

        private void ThrowIfNotFoundAndNotOptional(object serviceOrServices)
        {
            // Non-collections map to -1, so only null counts as missing for them. Example: an
            // empty List<T> gives Count 0 and throws unless IsOptional, and a found service object
            // passes.
            if (!this.IsOptional && (serviceOrServices == null || ((serviceOrServices as ICollection)?.Count ?? -1) == 0))
            {
                throw new ServiceNotFoundException(
                    $"Could not satisfy {this.TargetLocation.DeclaringType.FullName}.{this.TargetLocation.Name}: service {this.ContractType} not found. Make sure the service is exported, its assembly is loaded, and the export DI framework matches the import DI framework (Own/MEF/VS).");
            }
        }

        private T GetService<T>()
            where T : class
        {
            // A null result casts without error, and the check on the next line decides whether it
            // is allowed.
            T value = (T)this.GetServiceCore();
            this.ThrowIfNotFoundAndNotOptional(value);

            return value;
        }

        private IReadOnlyList<T> GetServices<T>()
            where T : class
        {
            var list = new List<T>();

            this.GetServicesCore(list);
            this.ThrowIfNotFoundAndNotOptional(list);

            return list;
        }

        private async Task<T> GetServiceAsync<T>(CancellationToken cancellationToken)
            where T : class
        {
            var service = (T)await this.GetServiceCoreAsync(cancellationToken);

            this.ThrowIfNotFoundAndNotOptional(service);

            // The task completes only once the service reports that it is initialized, so anyone
            // awaiting the AsyncRef gets a ready service.
            if (service is IAsyncInitializedService asyncService)
            {
                await asyncService.WhenInitializedAsync(cancellationToken);
            }

            return service;
        }

        private async Task<IReadOnlyList<T>> GetServicesAsync<T>(CancellationToken cancellationToken)
            where T : class
        {
            var list = new List<T>();

            await this.GetServicesCoreAsync(list, cancellationToken);

            this.ThrowIfNotFoundAndNotOptional(list);

            // The covariant test passes only when T itself is assignable to
            // IAsyncInitializedService; the list is then awaited as a whole, and a failure from
            // any one item faults the task.
            if (list is IEnumerable<IAsyncInitializedService> asyncServices)
            {
                await Task.WhenAll(asyncServices.Select(x => x.WhenInitializedAsync(cancellationToken)));
            }

            return list;
        }

        /// <summary>
        /// Writes the import straight into the property of an AsyncInitializedObject. It bypasses
        /// the advice's cache and, unlike GetServiceAsync, does not wait on
        /// IAsyncInitializedService.
        /// </summary>
        internal async ValueTask AssignServiceAsync(AsyncInitializedObject instance, CancellationToken cancellationToken)
        {
            IDisposable tracker = null;

            try
            {
                // Records that this instance's type is waiting on ContractType; the finally block
                // disposes it even when the lookup throws.
                tracker = DependencyInitializationDeadlockDetector.WaitingForDependency(instance.GetType(), this.ContractType);

                object value;

                if (this._isCollection)
                {
                    // No generic T exists here, so the List<> is built from _interfaceType by
                    // reflection, which lets GetServicesCoreAsync fill a list of the right element
                    // type.
                    IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(this._interfaceType));
                    await this.GetServicesCoreAsync(list, cancellationToken);
                    value = list;
                }
                else
                {
                    value = await this.GetServiceCoreAsync(cancellationToken);
                }

                this.ThrowIfNotFoundAndNotOptional(value);

                if (this.TargetLocation.DeclaringType.IsGenericTypeDefinition)
                {
                    // workaround: TargetLocation.SetValue didn't work for GTD
                    // We copied the workaround from LocationInfoAspect.

                    var type = instance.GetType();
                    PropertyInfo p;
                    // Walks from the runtime type up through the base types, because GetProperty
                    // on a derived type does not return a private property declared on a base
                    // class.
                    do
                    {
                        p = type.GetProperty(this.TargetLocation.Name,
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (p != null) break;
                        type = type.BaseType;
                    } while (type != null);

                    // Reached only when no type in the chain has a property of that name.
                    if (p == null)
                    {
                        throw new VsxAssertionFailedException($"{this.TargetLocation} is not a property.");
                    }

                    p.SetValue(instance, value);
                }
                else
                {
                    this.TargetLocation.SetValue(instance, value);
                }
            }
            finally
            {
                // Null only when WaitingForDependency itself threw before assigning.
                tracker?.Dispose();
            }
        }

        /// <summary>
        /// Carries the build-time results (flags, element type, contract) to run time;
        /// TargetLocation is left out because RuntimeInitialize sets it.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer()
            {

            }

            /// <summary>
            /// Each value is written under a field name scoped to this class's full name, and
            /// DeserializeFields must read exactly the same names, including the auto-property
            /// backing-field names.
            /// </summary>
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                var instance = (ImportBaseAttribute)obj;
                initializationArguments.SetValue("_autoInitialize", instance._autoInitialize, typeof(ImportBaseAttribute).FullName);
                initializationArguments.SetValue("<IsAsyncRefLocationType>k__BackingField", instance.IsAsyncRefLocationType, typeof(ImportBaseAttribute).FullName);
                initializationArguments.SetValue("_isCollection", instance._isCollection, typeof(ImportBaseAttribute).FullName);
                initializationArguments.SetValue("_interfaceType", instance._interfaceType, typeof(ImportBaseAttribute).FullName);
                initializationArguments.SetValue("<IsAsyncInitializedDeclaringType>k__BackingField", instance.IsAsyncInitializedDeclaringType, typeof(ImportBaseAttribute).FullName);
                initializationArguments.SetValue("<ContractType>k__BackingField", instance.ContractType, typeof(ImportBaseAttribute).FullName);
                initializationArguments.SetValue("<IsOptional>k__BackingField", instance.IsOptional, typeof(ImportBaseAttribute).FullName);
                initializationArguments.SetValue("<IsLazy>k__BackingField", instance.IsLazy, typeof(ImportBaseAttribute).FullName);
            }

            /// <summary>
            /// Values are read by name, so order does not matter, but every name must match one
            /// written by SerializeObject.
            /// </summary>
            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var instance = (ImportBaseAttribute)obj;
                instance._autoInitialize = initializationArguments.GetValue<bool>("_autoInitialize", typeof(ImportBaseAttribute).FullName);
                instance.IsAsyncRefLocationType = initializationArguments.GetValue<bool>("<IsAsyncRefLocationType>k__BackingField", typeof(ImportBaseAttribute).FullName);
                instance._isCollection = initializationArguments.GetValue<bool>("_isCollection", typeof(ImportBaseAttribute).FullName);
                instance._interfaceType = initializationArguments.GetValue<Type>("_interfaceType", typeof(ImportBaseAttribute).FullName);
                instance.IsAsyncInitializedDeclaringType = initializationArguments.GetValue<bool>("<IsAsyncInitializedDeclaringType>k__BackingField", typeof(ImportBaseAttribute).FullName);
                instance.ContractType = initializationArguments.GetValue<Type>("<ContractType>k__BackingField", typeof(ImportBaseAttribute).FullName);
                instance.IsOptional = initializationArguments.GetValue<bool>("<IsOptional>k__BackingField", typeof(ImportBaseAttribute).FullName);
                instance.IsLazy = initializationArguments.GetValue<bool>("<IsLazy>k__BackingField", typeof(ImportBaseAttribute).FullName);
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                throw new InvalidOperationException();
            }
        }
    }
}
