using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PostSharp.Settings.ErrorHandling
{
    /// <summary>
    /// Arguments of <see cref="ExceptionHandler.ShowUserViewableException"/>.
    /// </summary>
    public class UserViewableExceptionEventArgs : EventArgs
    {
        public UserViewableExceptionEventArgs( Exception exception ) => this.Exception = exception;

        public Exception Exception { get; }
    }

    /// <summary>
    /// Last-chance handling of exceptions that cannot be passed back to a caller: cancellations are
    /// ignored, others are traced and reported, and shown to the user when a handler is registered.
    /// </summary>
    public static class ExceptionHandler
    {
        public static event EventHandler<UserViewableExceptionEventArgs>? ShowUserViewableException;

        public static bool IsCancellationException( Exception exception )
            => exception switch
            {
                OperationCanceledException => true,
                AggregateException aggregate => aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All( IsCancellationException ),
                _ => false
            };

        public static void OnException( Exception exception )
        {
            if ( IsCancellationException( exception ) )
            {
                return;
            }

            TraceUtility.TraceError( "Unhandled exception: {0}", exception );
            ShowUserViewableException?.Invoke( null, new UserViewableExceptionEventArgs( exception ) );
        }

        /// <summary>
        /// Throws a <see cref="COMException"/> when <paramref name="hresult"/> is a failure code.
        /// </summary>
        public static void ThrowOnFailure( int hresult, string operation )
        {
            if ( hresult < 0 )
            {
                throw new COMException( $"{operation} failed with HRESULT 0x{hresult:x8}.", hresult );
            }
        }
    }

    /// <summary>
    /// Aspect that passes the exceptions of the target to <see cref="ExceptionHandler.OnException"/>.
    /// </summary>
    public sealed class ExceptionHandlerAttribute : PostSharp.Aspects.OnExceptionAspect
    {
        public override void OnException( PostSharp.Aspects.MethodExecutionArgs args )
        {
            ExceptionHandler.OnException( args.Exception! );
            args.FlowBehavior = PostSharp.Aspects.FlowBehavior.Return;
        }
    }
}
