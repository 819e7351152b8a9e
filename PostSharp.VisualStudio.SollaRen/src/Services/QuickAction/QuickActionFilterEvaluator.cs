using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    /// <summary>
    /// Evaluates the eligibility of quick action rules and their filters in a given context.
    /// </summary>
    [Immutable]
    public abstract class QuickActionFilterEvaluator<T>
        where T : QuickActionContext
    {
        /// <summary>
        /// Determines whether a rule is eligible and matches the filters.
        /// </summary>
        /// <param name="rule">A quick action rule.</param>
        /// <returns>
        ///   <c>true</c> if basic eligibility conditions are met (left to the discretion of
        ///   derived classes.
        /// </returns>
        protected abstract bool IsEligibleImpl( T context, IQuickActionRule rule );

        /// <summary>
        /// Checks basic eligibility and evaluates all filters.
        /// </summary>
        /// <param name="rule">The rule to evaluate.</param>
        /// <returns><c>true</c> if the rule is eligible, otherwise <c>false</c>.</returns>
        protected async ValueTask<bool> IsEligibleAsync( T context, IQuickActionRule rule, CancellationToken cancellationToken )
        {
            // Cancellation is checked once before any code-model access; the filter loops check it
            // again before each filter.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // There is a try/catch mechanism here because some memeberships in codemodel can throw exception
                // like the Microsoft.VisualStudio.ImageCatalog.ImageMonikerService

                // Make sure the packages required by this rule are usable in the current project.
                if ( !IsProjectCompatible( context, rule ) )
                {
                    TraceUtility.TraceInformation( "   Incompatible project." );
                    return false;
                }

                // An expression or file-symbol context is accepted if the rule allows its own kind;
                // other kinds, if the rule allows either. Derived-class eligibility is not consulted for them.
                if ( context.ContextKind != QuickActionContextKind.Declaration )
                {
                    // For example, a rule whose AcceptableTargets contains only FileSymbol is
                    // rejected here for an expression context.
                    var contextTargets = context.ContextKind switch
                    {
                        QuickActionContextKind.Expression => MulticastTargetsEx.Expression,
                        QuickActionContextKind.FileSymbol => MulticastTargetsEx.FileSymbol,
                        _ => MulticastTargetsEx.Expression | MulticastTargetsEx.FileSymbol
                    };

                    if ( (rule.AcceptableTargets & contextTargets) == 0 )
                    {
                        TraceUtility.TraceInformation( "   Invalid target kind." );
                        return false;
                    }
                }
                else
                {
                    // Applicability filters.
                    if ( context.CodeElement.Kind == CodeElementKind.Namespace )
                    {
                        // Namespaces are checked only against the Namespace flag and never reach
                        // IsEligibleImpl.
                        if ( (rule.AcceptableTargets & MulticastTargetsEx.Namespace) == 0 )
                        {
                            TraceUtility.TraceInformation( "   Invalid on a namespace." );
                            return false;
                        }
                    }
                    else
                    {
                        // Every other declaration kind is left to the derived class to judge.
                        if ( !this.IsEligibleImpl( context, rule ) )
                        {
                            return false;
                        }
                    }
                }

                // All other filters should match. We do it at the end for performance, because the evaluation of some filters may need to parse the class definition, which is slow.
                if ( await this.AreFiltersSatisfiedAsync( context, rule.Filters, cancellationToken ) )
                {
                    TraceUtility.TraceInformation( "    Eligible!" );
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch ( TransientCodeModelException )
            {
                // Some code model methods like "GetElement" can cause this exception to be thrown 
                // So we consider it as not eligible for now (instead of cashing it as a known exception which cause Roslyn not displaying the toolbox context)
                TraceUtility.TraceInformation( $"  TransientCodeModelException thrown - not eligible" );
                return false;
            }
        }

        /// <summary>
        /// Evaluates match for a single filter.
        /// </summary>
        /// <param name="filter">A filter.</param>
        /// <returns></returns>
        protected async ValueTask<bool> EvaluateAsync( T context, IQuickActionFilter filter, CancellationToken cancellationToken )
        {
            // A null cache disables caching entirely; every call re-evaluates the filter.
            if ( context.Cache != null )
            {
                // Get the result from the cache
                bool? result = context.Cache.GetFilterResult( context, filter );

                // A cached false is a real result, so only null means "not yet evaluated".
                if ( result != null )
                {
                    return result.Value;
                }
                else
                {
                    // Filter has no cached result, evaluate and add to cache
                    bool eval = await this.EvaluateImplAsync( context, filter, cancellationToken );

                    // The result is stored only after evaluation completes. If it throws or is
                    // cancelled, nothing is cached, and the next call evaluates the filter again.
                    context.Cache.SetFilterResult( context, filter, eval );

                    return eval;
                }
            }
            else
            {
                // Cache is off, evauate and return the result
                return await this.EvaluateImplAsync( context, filter, cancellationToken );
            }
        }
        private bool IsProjectCompatible( QuickActionContext context, IQuickActionRule rule )
        {
            // A rule that requires no packages fits any project, including one with no target
            // projects.
            if ( rule.RequiredPackages.IsEmpty )
            {
                return true;
            }

            // Make sure that all packages required by the rule are referenced in the project and compatible with
            // its target frameworks.
            foreach ( IProjectInfo project in context.TargetProjects )
            {
                // Every target of every target project must be compatible with every required
                // package. A single incompatible framework rejects the rule.
                foreach ( IProjectTargetInfo target in project.Targets )
                {
                    foreach ( PackageSpec requiredPackage in rule.RequiredPackages )
                    {
                        if ( !requiredPackage.Compatibility.IsCompatible( target.CompatibleFrameworks ) )
                        {
                            return false;
                        }

                        // This check does not depend on the target or the project in the loop, so
                        // it gives the same answer on every pass. If there are no projects or
                        // targets, the loops never run and the project is treated as compatible.
                        if ( !context.IsLibraryReferencedByAnyTargetProject( requiredPackage ) )
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        private async ValueTask<bool> AreFiltersSatisfiedAsync( T context, IEnumerable<IQuickActionFilter> filters, CancellationToken cancellationToken )
        {
            // All filters must match, so an empty filter list means the rule is eligible.
            foreach ( var filter in filters )
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Evaluate a filter and return false as soon as a filter
                // is false.
                if ( !await this.EvaluateAsync( context, filter, cancellationToken ) )
                {
                    TraceUtility.TraceInformation( "    Not eligible because of {0} does not match.", filter );
                    return false;
                }
            }

            return true;
        }

        private async ValueTask<bool> EvaluateAsync( T context, DeclaringTypeFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            // DeclaringTypeContext is typed as the base context, so it is cast through object to
            // T; this assumes the declaring-type context has the same runtime type as the context
            // being evaluated.
            T declaringTypeContext = (T) (object) context.DeclaringTypeContext;

            if ( declaringTypeContext == null )
            {
                // With no declaring type, the filter passes only when it does not require one, and
                // its type filters are never evaluated.
                return !filter.RequiresDeclaringType;
            }

            // Every type filter must match the declaring type; evaluation stops at the first
            // mismatch. Each one goes through the cache with the declaring-type context, so its
            // results are stored under that context rather than the member's.
            foreach ( var typeFilter in filter.Filters )
            {
                cancellationToken.ThrowIfCancellationRequested();
                if ( !await this.EvaluateAsync( declaringTypeContext, typeFilter, cancellationToken ) )
                {
                    return false;
                }
            }

            return true;
        }

        private async ValueTask<bool> EvaluateAsync( T context, NegateFilter filter, CancellationToken cancellationToken )
        {
            // The negated result is not cached for the inner filter separately from the outer one:
            // the inner filter's own result is cached, and this method's result is cached under
            // the Not filter when it is reached through EvaluateImplAsync.
            return !await this.EvaluateAsync( context, filter.Filter, cancellationToken );
        }

        private async ValueTask<bool> EvaluateAsync( T context, OrFilter filter, CancellationToken cancellationToken )
        {
            foreach ( var testedFilter in filter.Filters )
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Short-circuits on the first matching filter. An OrFilter with no filters
                // evaluates to false.
                if ( await this.EvaluateAsync( context, testedFilter, cancellationToken ) )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Composite kinds (Not, Or, DeclaringType) recurse through the cached EvaluateAsync, so
        /// nested filters reuse cached results.
        /// </summary>
        private async Task<bool> EvaluateImplAsync( T context, IQuickActionFilter filter, CancellationToken cancellationToken )
        {
            // Each filter kind must match the runtime class it is cast to, or an
            // InvalidCastException is thrown. Adding a kind requires a case here, or the default
            // throws.
            switch ( filter.Kind )
            {
                case QuickActionFilterKind.BaseType:
                    return await EvaluateAsync( context, (BaseTypeFilter) filter );
                case QuickActionFilterKind.CustomAttribute:
                    return await EvaluateAsync( context, (CustomAttributeFilter) filter, cancellationToken );
                case QuickActionFilterKind.FieldOrAutomaticProperty:
                    return await EvaluateAsync( context, (FieldOrAutomaticPropertyFilter) filter, cancellationToken );
                case QuickActionFilterKind.HasSetter:
                    return await EvaluateAsync( context, (HasSetterFilter) filter );
                case QuickActionFilterKind.IsBoundaryMember:
                    return await EvaluateAsync( context, (BoundaryMemberFilter) filter );
                case QuickActionFilterKind.IsStaticMember:
                    return await EvaluateAsync( context, (StaticMemberFilter) filter );
                case QuickActionFilterKind.LocationType:
                    return await EvaluateAsync( context, (LocationTypeFilter) filter );
                case QuickActionFilterKind.LocationName:
                    return await EvaluateAsync( context, (LocationNameFilter) filter );
                case QuickActionFilterKind.LocationBaseType:
                    return await EvaluateAsync( context, (LocationBaseTypeFilter) filter );
                case QuickActionFilterKind.LocationTypeIsReferenceType:
                    return await EvaluateAsync( context, (ReferenceTypeLocationFilter) filter );
                case QuickActionFilterKind.Not:
                    return await EvaluateAsync( context, (NegateFilter) filter, cancellationToken );
                case QuickActionFilterKind.Or:
                    return await EvaluateAsync( context, (OrFilter) filter, cancellationToken );
                case QuickActionFilterKind.ReturnTypeIsVoid:
                    return await EvaluateAsync( context, (VoidReturnTypeFilter) filter );
                case QuickActionFilterKind.HasByRefParameter:
                    return await EvaluateAsync( context, (HasByRefParameter) filter );
                case QuickActionFilterKind.DeclaringType:
                    return await EvaluateAsync( context, (DeclaringTypeFilter) filter, cancellationToken );
                case QuickActionFilterKind.IsInterface:
                    return await EvaluateAsync( context, (IsInterfaceFilter) filter );
                case QuickActionFilterKind.PropertyAccessor:
                    return await EvaluateAsync( context, (PropertyAccessorFilter) filter );
                case QuickActionFilterKind.IsAbstract:
                    return await EvaluateAsync( context, (IsAbstractFilter) filter, cancellationToken );
                // The None kind always matches and has no implementation to call.
                case QuickActionFilterKind.None:
                    return true;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Derived classes implement each leaf filter kind. Only the overloads that take a token
        /// are given cancellation, so the others cannot observe it.
        /// </summary>
        protected abstract ValueTask<bool> EvaluateAsync( T context, IsAbstractFilter filter, CancellationToken cancellationToken );

        protected abstract ValueTask<bool> EvaluateAsync( T context, BaseTypeFilter filter );

        protected abstract ValueTask<bool> EvaluateAsync( T context, CustomAttributeFilter filter, CancellationToken cancellationToken );

        protected abstract ValueTask<bool> EvaluateAsync( T context, FieldOrAutomaticPropertyFilter filter, CancellationToken cancellationToken );

        protected abstract ValueTask<bool> EvaluateAsync( T context, HasSetterFilter filter );

        protected abstract ValueTask<bool> EvaluateAsync( T context, BoundaryMemberFilter filter );

        protected abstract ValueTask<bool> EvaluateAsync( T context, StaticMemberFilter filter );

        protected abstract ValueTask<bool> EvaluateAsync( T context, LocationTypeFilter filter );

        protected abstract ValueTask<bool> EvaluateAsync( T context, LocationNameFilter filter );

        protected abstract ValueTask<bool> EvaluateAsync( T context, LocationBaseTypeFilter filter );

        protected abstract ValueTask<bool> EvaluateAsync( T context, ReferenceTypeLocationFilter filter );

        protected abstract ValueTask<bool> EvaluateAsync( T context, VoidReturnTypeFilter filter );

        protected abstract ValueTask<bool> EvaluateAsync( T context, HasByRefParameter filter );

        protected abstract ValueTask<bool> EvaluateAsync( T context, IsInterfaceFilter filter );

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            PropertyAccessorFilter filter );
    }
}
