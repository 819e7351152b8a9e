/*
 * Turns a sequence of quick actions into a sorted list of their instances for one context. Each
 * action is asked in turn, and instances that are null or rejected by the optional predicate are
 * left out. The remaining instances are ordered by QuickActionInstanceComparer: lower priority
 * first, then those without a dialog before those with one, then caption by ordinal comparison.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    public static class QuickActionExtensions
    {
        public static ValueTask<List<IQuickActionInstance>> CreateInstancesAsync(
            this IEnumerable<IQuickAction> actions,
            QuickActionContext context,
            CancellationToken cancellationToken)
        {
            // Passes a null predicate, which keeps every non-null instance.
            return CreateInstancesAsync(actions, context, null, cancellationToken);
        }

        public static async ValueTask<List<IQuickActionInstance>> CreateInstancesAsync(
            this IEnumerable<IQuickAction> actions,
            QuickActionContext context,
            System.Predicate<IQuickActionInstance> instancePredicate,
            CancellationToken cancellationToken)
        {
            var instances = new List<IQuickActionInstance>();
            foreach (var service in actions)
            {
                // Each creation is awaited before the next begins, so actions run one after
                // another in enumeration order rather than concurrently.
                var instance = await service.CreateInstanceAsync(context, cancellationToken);

                if (instance != null &&
                    (instancePredicate == null || instancePredicate(instance)))
                {
                    instances.Add(instance);
                }
            }

            // List.Sort is unstable, so instances equal in priority, dialog state and caption may
            // come out in any order.
            instances.Sort(QuickActionInstanceComparer.Instance);
            return instances;
        }
    }

    internal class QuickActionInstanceComparer : IComparer<IQuickActionInstance>
    {
        private QuickActionInstanceComparer()
        {
        }

        /// <summary>
        /// The private constructor leaves this shared instance as the only one, and the comparer
        /// holds no state.
        /// </summary>
        public static readonly QuickActionInstanceComparer Instance = new QuickActionInstanceComparer();

        public int Compare(IQuickActionInstance a, IQuickActionInstance b)
        {
            // Same object.
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            // One instance is null.
            if (a == null)
            {
                // A null instance sorts before any non-null one.
                return -1;
            }

            if (b == null)
            {
                return 1;
            }

            // Compare priorities.
            int priorityComparison = a.Priority.CompareTo(b.Priority);
            if (priorityComparison != 0)
            {
                return priorityComparison;
            }

            // Both instances have same priority. Compare dialog.
            int hasDialogA = a.HasDialog ? 1 : 0;
            int hasDialogB = b.HasDialog ? 1 : 0;
            if (hasDialogA != hasDialogB)
            {
                // Gives -1 when only b has a dialog, so instances without a dialog sort first.
                return hasDialogA - hasDialogB;
            }

            // Both instances have the same priority, and the same having dialog state. Compare caption.
            return string.Compare(a.Caption, b.Caption, System.StringComparison.Ordinal);
        }
    }
}
