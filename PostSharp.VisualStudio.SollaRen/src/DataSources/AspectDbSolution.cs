/*
 * Keeps an in-memory aspect database for a solution, holding aspect and advice information plus a
 * concurrent index of aspect references keyed by project and target declaration full name.
 * AddAspectReference and RemoveAspectReference maintain that index, and FindAspectReferences reads
 * it. The IAspectDatabase members delegate to private methods that answer synchronously from the
 * Aspects and Advices collections. Advice join points are turned into stand-alone aspect instances
 * by WrapJoinPoint, so callers get aspect instances and advice join points back as one sequence.
 * Reset empties all three stores together.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.SollaRen.Model;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.DataSources
{
    /// <summary>
    /// Aspect database for a <b>solution</b> connection.
    /// </summary>
    internal class AspectDbSolution : IFindAspectReferences, IAspectDatabase
    {
        /// <summary>
        /// Index key: two keys are equal only when both the project id and the exact,
        /// case-sensitive declaration full name match.
        /// </summary>
        private readonly struct AspectReferenceKey : IEquatable<AspectReferenceKey>
        {
            private readonly PsProjectTargetId _projectId;
            private readonly string _declarationFullName;

            public AspectReferenceKey([Required] PsProjectTargetId projectId,
                [Required] string declarationFullName)
            {
                _projectId = projectId;
                _declarationFullName = declarationFullName;
            }

            public override bool Equals(object obj) => obj is AspectReferenceKey && Equals((AspectReferenceKey)obj);

            public bool Equals(AspectReferenceKey other) =>
                _projectId == other._projectId && _declarationFullName == other._declarationFullName;

            public override int GetHashCode() => HashCode.Combine(_projectId, _declarationFullName);

            /// <summary>
            /// Renders as the full name, then "@", then the project id's own string form.
            /// </summary>
            public override string ToString() => $"{_declarationFullName}@{_projectId}";
        }

        /// <summary>
        /// Maps each project and declaration pair to the references targeting it; entries are
        /// created on first add and dropped when their last reference is removed.
        /// </summary>
        private readonly ConcurrentDictionary<AspectReferenceKey, AspectReferenceCollection> _aspectReferences = new();

        public AspectInfoCollection Aspects { get; } = new AspectInfoCollection();

        public AdviceInfoCollection Advices { get; } = new AdviceInfoCollection();

        public void Reset()
        {
            Advices.Clear();
            Aspects.Clear();
            _aspectReferences.Clear();
        }

        internal void AddAspectReference(IAspectReference aspectReference)
        {
            PsProjectTargetId projectId = aspectReference.TargetDeclaration.Assembly.ProjectId;
            string declarationFullName = aspectReference.TargetDeclaration.FullName;

            // References with no project or no declaration name are not indexed, so
            // FindAspectReferences never returns them.
            if (projectId.IsNull || string.IsNullOrEmpty(declarationFullName))
            {
                return;
            }

            // GetOrAdd creates the bucket only when the key is absent; later references for the
            // same declaration in the same project join the existing collection.
            _aspectReferences.GetOrAdd(new AspectReferenceKey(projectId, declarationFullName), _ => new AspectReferenceCollection())
                .Add(aspectReference);
        }

        internal void RemoveAspectReference(IAspectReference aspectReference)
        {
            PsProjectTargetId projectId = aspectReference.TargetDeclaration.Assembly.ProjectId;
            string declarationFullName = aspectReference.TargetDeclaration.FullName;

            if (projectId.IsNull || string.IsNullOrWhiteSpace(declarationFullName))
            {
                return;
            }

            AspectReferenceKey key = new AspectReferenceKey(projectId, declarationFullName);

            if (_aspectReferences.TryGetValue(key, out var references))
            {
                references.Remove(aspectReference);

                // Removing the emptied bucket keeps the dictionary from growing with dead keys,
                // and a later lookup then falls back to the empty array.
                if (references.Count == 0)
                {
                    _aspectReferences.TryRemove(key, out _);
                }
            }
        }

        /// <inheritdoc />
        public IList<IAspectReference> FindAspectReferences(PsProjectTargetId projectId, string targetFullName)
        {
            AspectReferenceCollection result = null;

            // A blank name skips the lookup entirely; the project id is not checked here, but add
            // never stores null ids, so such keys cannot match.
            if (!string.IsNullOrWhiteSpace(targetFullName))
            {
                AspectReferenceKey key = new AspectReferenceKey(projectId, targetFullName);
                _aspectReferences.TryGetValue(key, out result);
            }

            // Returns the stored collection itself rather than a copy, or a shared empty array
            // when nothing matched.
            return (IList<IAspectReference>)result ?? Array.Empty<IAspectReference>();
        }

        Task<IEnumerable<TypeDeclarationInfo>> IAspectDatabase.GetAspectClassesAsync(CancellationToken cancellationToken)
        {
            Task<IEnumerable<TypeDeclarationInfo>> task;
            return task = GetAspectClassesAsync(cancellationToken);
        }

        Task<IEnumerable<IAspectInstance>> IAspectDatabase.GetAspectInstancesAsync(
            TypeDeclarationInfo aspectClass,
            CancellationToken cancellationToken)
        {
            Task<IEnumerable<IAspectInstance>> task;
            return task = GetAspectInstancesAsync(aspectClass, cancellationToken);
        }

        /// <summary>
        /// The accessors discard every handler, so subscribers to this event are never called.
        /// </summary>
        event Action<string> IAspectDatabase.AspectClassesChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// As above, handlers passed to this event are not kept.
        /// </summary>
        event Action<string> IAspectDatabase.AspectInstancesChanged
        {
            add { }
            remove { }
        }

        private Task<IEnumerable<TypeDeclarationInfo>> GetAspectClassesAsync(
            CancellationToken cancellationToken)
        {
            IEnumerable<TypeDeclarationInfo> aspectClasses = Aspects.Select(x => x.AspectDeclaration);
            IEnumerable<TypeDeclarationInfo> adviceClasses =
                Advices.Select(x => (TypeDeclarationInfo)x.AdviceDeclaration);

            // Distinct drops a declaration that appears both as an aspect and as an advice; the
            // query is lazy, so it reads the collections when it is enumerated.
            return Task.FromResult(aspectClasses.Concat(adviceClasses).Distinct());
        }

        private Task<IEnumerable<IAspectInstance>> GetAspectInstancesAsync(
            TypeDeclarationInfo aspectClass,
            CancellationToken cancellationToken)
        {
            // When the class has no aspect entry the indexer result is null, and an empty
            // collection stands in so Concat still works.
            AspectInstanceInfoCollection instances = Aspects[aspectClass]?.Instances
                                                     ?? new AspectInstanceInfoCollection();

            JoinPointInfoCollection joinPoints = Advices[aspectClass]?.JoinPoints
                                                 ?? new JoinPointInfoCollection();

            // Aspect instances come first, followed by one wrapper instance per advice join point.
            return Task.FromResult(instances.Concat(joinPoints.Select(WrapJoinPoint)));
        }

        /// <summary>
        /// Builds a new instance that copies the original's aspect, definition site, id and
        /// resolution state but holds exactly one target, which holds exactly one join point. For
        /// example, an original instance with three targets yields a wrapper exposing only the
        /// target and join point passed in.
        /// </summary>
        internal static IAspectInstance WrapJoinPoint(JoinPointInfo joinPoint)
        {
            AspectTargetInfo originalInstanceTarget = joinPoint.AspectTarget;
            AspectInstanceInfo originalInstance = originalInstanceTarget.AspectInstance;

            AspectInstanceInfo instance = new AspectInstanceInfo(
                originalInstance.Aspect,
                originalInstance.DefinedOn,
                originalInstance.Id,
                originalInstance.IsResolved);

            AspectTargetInfo target = new AspectTargetInfo(
                instance,
                originalInstanceTarget.TargetDeclaration,
                originalInstanceTarget.Tags);
            // Links the target back to its instance so navigation works in both directions.
            instance.Targets.Add(target);

            JoinPointInfo jp = new JoinPointInfo(
                target,
                joinPoint.TargetDeclaration,
                joinPoint.Advice,
                joinPoint.Ordinal,
                joinPoint.Semantic,
                joinPoint.Description,
                joinPoint.LinesOfCodeAvoided);
            target.JoinPoints.Add(jp);

            return instance;
        }
    }
}
