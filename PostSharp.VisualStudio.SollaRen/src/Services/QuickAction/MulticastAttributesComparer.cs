/*
 * Merges two sets of PostSharp multicast attribute flags group by group. For each flag group that
 * the child leaves entirely unset, the parent's flags for that group are copied in. Groups the
 * child sets at all are kept exactly as the child has them.
 */
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    public static class MulticastAttributesComparer
    {
        /// <summary>
        /// With the default parent of All, every group the child leaves empty becomes all of that
        /// group's flags. For example, a child of only Public keeps Public as its visibility, and
        /// every other group is filled with all of its flags.
        /// </summary>
        internal static MulticastAttributes OverrideMulticastAttributes(
            MulticastAttributes child,
            MulticastAttributes parent = MulticastAttributes.All )
        {
            var result = child;

            // Each check tests the child's whole group, not single flags. So one set flag in a
            // group keeps the parent out of that group, even if the child has only some of the
            // group's flags.
            if ( ( child & MulticastAttributes.AnyImplementation ) == 0 )
            {
                result |= parent & MulticastAttributes.AnyImplementation;
            }

            if ( ( child & MulticastAttributes.AnyScope ) == 0 )
            {
                result |= parent & MulticastAttributes.AnyScope;
            }

            if ( ( child & MulticastAttributes.AnyVirtuality ) == 0 )
            {
                result |= parent & MulticastAttributes.AnyVirtuality;
            }

            if ( ( child & MulticastAttributes.AnyAbstraction ) == 0 )
            {
                result |= parent & MulticastAttributes.AnyAbstraction;
            }

            if ( ( child & MulticastAttributes.AnyVisibility ) == 0 )
            {
                result |= parent & MulticastAttributes.AnyVisibility;
            }

            if ( ( child & MulticastAttributes.AnyLiterality ) == 0 )
            {
                result |= parent & MulticastAttributes.AnyLiterality;
            }

            if ( ( child & MulticastAttributes.AnyGeneration ) == 0 )
            {
                result |= parent & MulticastAttributes.AnyGeneration;
            }

            if ( ( child & MulticastAttributes.AnyParameter ) == 0 )
            {
                result |= parent & MulticastAttributes.AnyParameter;
            }

            return result;
        }
    }
}
