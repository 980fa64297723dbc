/*
 * Raises an event handler only when it has subscribers, and passes EventArgs.Empty in the
 * non-generic form.
 */
using System;
namespace KRPC.Utils {
    public static class EventHandlerExtensions {
        public static void Invoke(this EventHandler handler, object sender) {
            if (handler != null)
                handler(sender, EventArgs.Empty);
        }

        public static void Invoke<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs {
            if (handler != null)
                handler(sender, args);
        }
    }
}
