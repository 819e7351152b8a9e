/*
 * Gives one IReflectionProvider per runtime instance, held in a weak table so the provider is
 * dropped once the runtime instance is unreachable; a null runtime instance makes the lookup
 * throw.
 */
using System.Runtime.CompilerServices;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    public static class ReflectionProviderFactory
    {
        private static readonly ConditionalWeakTable<IRuntimeInstance, IReflectionProvider> _reflectionProviders =
            new ConditionalWeakTable<IRuntimeInstance, IReflectionProvider>();

        public static IReflectionProvider GetReflectionProvider( IRuntimeInstance runtimeInstance )
        {
            return _reflectionProviders.GetValue( runtimeInstance, x => new ReflectionProvider( x ) );
        }
    }
}
