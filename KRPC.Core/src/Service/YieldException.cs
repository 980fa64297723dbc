using System;
using System.Runtime.ExceptionServices;
using System.Reflection;

namespace KRPC.Service
{
    /// <summary>
    /// The untyped base lets the server read and run the value without knowing T.
    /// </summary>
    public class YieldException : Exception
    {
        public object UntypedValue {get; set;}

        /// <summary>
        /// UntypedValue must hold a delegate with no parameters. An Action gives null; any other
        /// delegate gives its return value.
        /// </summary>
        public object CallUntyped ()
        {
            var f = UntypedValue;
            var action = f as Action;
            if (action != null) {
                action ();
                return null;
            }
            try {
                return ((Delegate)f).DynamicInvoke ();
            } catch (TargetInvocationException e) {
                if (e.InnerException == null)
                    throw;
                // Unwrap the reflection wrapper so callers see the method's own exception with its
                // original stack trace.
                ExceptionDispatchInfo.Capture (e.InnerException).Throw ();
                // Throw never returns; this rethrow only satisfies flow analysis.
                throw;
            }
        }
    }

    /// <summary>
    /// Exception class that can be thrown from a service method in order to indicate that the method should be re-run next frame.
    /// </summary>
    /// <remarks>
    /// Methods that take a function as an argument cannot be re-run, an exception will be thrown by the server instead.
    /// </remarks>
    public sealed class YieldException<T> : YieldException
    {
        /// <summary>
        /// Construct with a value to be returned by the method when the methods execution completes.
        /// </summary>
        /// <param name='value'>Value returned by a method when it completes.</param>
        public YieldException (T value)
        {
            Value = value;
        }

        /// <summary>
        /// The value to be returned by a method when the methods execution completes.
        /// </summary>
        public T Value
        {
            get { return (T)UntypedValue; }
            private set { UntypedValue = value; }
        }
    }
}
