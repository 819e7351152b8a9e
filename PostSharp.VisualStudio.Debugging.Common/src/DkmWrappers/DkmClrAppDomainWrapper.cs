/*
 * Keeps one shared IRuntimeAppDomain wrapper per debugger app-domain object in a weak table, so
 * the wrapper lives only as long as that domain object does; Get passes null through as null.
 */
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.DkmWrappers
{
    internal class DkmClrAppDomainWrapper : IRuntimeAppDomain
    {
        private static readonly ConditionalWeakTable<DkmClrAppDomain, DkmClrAppDomainWrapper> _instances =
            new ConditionalWeakTable<DkmClrAppDomain, DkmClrAppDomainWrapper>();

        public DkmClrAppDomainWrapper( DkmClrAppDomain appDomain )
        {
            this.DkmClrAppDomain = appDomain;
        }

        /// <summary>
        /// Repeated calls with the same domain return the same wrapper instance, so callers can
        /// compare wrappers by reference.
        /// </summary>
        public static IRuntimeAppDomain Get( DkmClrAppDomain stepper )
        {
            if( stepper == null )
            {
                return null;
            }

            return _instances.GetValue( stepper, i => new DkmClrAppDomainWrapper( i ) );
        }

        public DkmClrAppDomain DkmClrAppDomain { get; }
    }
}
