/*
 * Gives each solution and each project target its own aspect database, created lazily and tied to
 * the lifetime of that object. The project database collects the aspect targets and annotations
 * added to it, and exposes them through IAspectDatabase. Each project database keeps a link to its
 * solution's database, which supplies the list of aspect classes and receives annotation removals
 * when the project is reset.
 */
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.DataSources
{
    static class AspectDbExtensions
    {
        private static readonly object _sync = new();
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so an entry and its database live only as
        /// long as the solution object itself is reachable.
        /// </summary>
        private static readonly ConditionalWeakTable<ISolutionInfo, AspectDbSolution> _solutions = new();
        private static readonly ConditionalWeakTable<IProjectTargetInfo, AspectDbProject> _projects = new();
        public static AspectDbSolution AspectDb( this ISolutionInfo solution )
        {
            // This is a lock-free fast path. The second lookup under the lock is needed because
            // another thread may add the entry between the two checks, and
            // ConditionalWeakTable.Add throws on a duplicate key.
            if (_solutions.TryGetValue( solution, out var db ))
                return db;
            lock (_sync)
            {
                if (_solutions.TryGetValue( solution, out db ))
                    return db;
                db = new AspectDbSolution();
                _solutions.Add( solution, db );
                return db;
            }
        }

        public static AspectDbProject AspectDb( this IProjectTargetInfo project )
        {
            if (_projects.TryGetValue( project, out var db ))
                return db;
            lock (_sync)
            {
                if (_projects.TryGetValue( project, out db ))
                    return db;
                // This call takes _sync again on the same thread. C# lock is reentrant, so it does
                // not deadlock, and every project database gets the one database of its solution.
                db = new AspectDbProject( AspectDb(project.Solution) );
                _projects.Add( project, db );
                return db;
            }
        }
    }
    partial class AspectDbProject : IAspectDatabase
    {
        public AspectDbSolution Solution { get; }
        public AspectDbProject( AspectDbSolution solution )
        {
            this.Solution = solution;
        }

        /// <summary>
        /// ConcurrentBag accepts adds from many threads but is unordered and keeps duplicates.
        /// </summary>
        private readonly ConcurrentBag<AspectTargetInfo> _aspectsAppliedByProject = new();

        public ProjectAspectInfo? AspectInfo { get; set; }
        private readonly ConcurrentBag<AnnotationInfo> _predicates = new();

        public void AddAspectTarget(AspectTargetInfo aspectTargetInfo)
        {
            this._aspectsAppliedByProject.Add(aspectTargetInfo);
        }

        public void AddAnnotation(AnnotationInfo annotationInfo)
        {
            this._predicates.Add(annotationInfo);
        }
        public int ManualLinesOfCode {get; set;}

        public int PostSharpLinesOfCode {get; set;}

        /// <summary>
        /// TryTake is repeated until both bags are empty. Each target is unloaded, and each
        /// annotation is removed from the solution's references. Items added by other threads
        /// during the drain may be removed as well.
        /// </summary>
        public void Reset()
        {
            while ( this._aspectsAppliedByProject.TryTake( out var aspectTargetInfo ) )
            {
                aspectTargetInfo.Unload();
            }
            while ( this._predicates.TryTake( out var predicate ) ) 
            {
                this.Solution.RemoveAspectReference(predicate);
            }
        }

        Task<IEnumerable<TypeDeclarationInfo>> IAspectDatabase.GetAspectClassesAsync( CancellationToken cancellationToken )
        {
            return GetAspectClassesAsync(cancellationToken);
        }
        /// <summary>
        /// Instances are matched by equality of their aspect declaration. Distinct collapses one
        /// instance that was recorded for several targets, and ToList takes a snapshot so later
        /// adds don't change the result.
        /// </summary>
        async Task<IEnumerable<IAspectInstance>> IAspectDatabase.GetAspectInstancesAsync( TypeDeclarationInfo aspectClass, CancellationToken cancellationToken )
        {
            return await GetAspectInstancesAsync(aspectClass, cancellationToken);
        }

        /// <summary>
        /// The instances of the aspect class that the symbol file of this project applies.
        /// </summary>
        private Task<IEnumerable<IAspectInstance>> GetAspectInstancesAsync( TypeDeclarationInfo aspectClass, CancellationToken cancellationToken )
            => Task.FromResult<IEnumerable<IAspectInstance>>(
                this._aspectsAppliedByProject.Select( t => t.AspectInstance ).Where( i => i.Aspect.AspectDeclaration.Equals( aspectClass ) ).Distinct().ToList() );

        private Task<IEnumerable<TypeDeclarationInfo>> GetAspectClassesAsync(CancellationToken cancellationToken)
        {
            // Returns the aspect classes of the whole solution, not just this project. The
            // projection is lazy and is evaluated when the caller enumerates it.
            return Task.FromResult(this.Solution.Aspects.Select(x => x.AspectDeclaration));
        }

        /// <summary>
        /// Both events accept handlers and discard them, so subscribers are never notified.
        /// </summary>
        event Action<string> IAspectDatabase.AspectClassesChanged
        {
            add { }
            remove { }
        }

        event Action<string> IAspectDatabase.AspectInstancesChanged
        {
            add { }
            remove { }
        }
    }
}
