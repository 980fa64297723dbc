using KRPC.Service.Attributes;
using KRPC.Service.Messages;

namespace KRPC.Service.KRPC
{
    /// <summary>
    /// The built-in service: the description of the services, streams, pausing the game and
    /// holding its ticks.
    /// </summary>
    [KRPCService]
    public static class KRPC
    {
        /// <summary>
        /// Every service, with its procedures, classes, enumerations and structs.
        /// </summary>
        [KRPCProcedure]
        public static global::KRPC.Schema.KRPC.Services GetServices ()
        {
            return Description.Services;
        }

        /// <summary>
        /// Add a stream over a procedure call, whose result is sent to the client whenever it
        /// changes. Throws <see cref="InvalidOperationException"/> for a call that cannot be
        /// streamed.
        /// </summary>
        [KRPCProcedure (Internal = true)]
        public static global::KRPC.Schema.KRPC.Stream AddStream (ProcedureCall call)
        {
            var stream = new ProcedureCallStream (call);
            global::KRPC.Core.Instance.AddStream (CallContext.Client, stream);
            return new global::KRPC.Schema.KRPC.Stream { Id = stream.Id };
        }

        /// <summary>
        /// Remove a stream of the client. The client is told with its next stream update.
        /// </summary>
        [KRPCProcedure (Internal = true)]
        public static void RemoveStream (ulong id)
        {
            global::KRPC.Core.Instance.RemoveStream (CallContext.Client, id);
        }

        /// <summary>
        /// Whether the game is paused.
        /// </summary>
        [KRPCProperty]
        public static bool Paused {
            get { return CallContext.IsPaused != null && CallContext.IsPaused (); }
            set {
                var action = value ? CallContext.Pause : CallContext.Unpause;
                if (action == null)
                    throw new InvalidOperationException ("The game cannot be paused");
                action ();
            }
        }

        /// <summary>
        /// Hold the game's ticks: from the end of this update on, the game does not advance until
        /// the client calls <see cref="NextTick"/> or <see cref="ReleaseTick"/>. A hold that is not
        /// stepped within the tick hold timeout is released.
        /// </summary>
        [KRPCProcedure]
        public static void HoldTick ()
        {
            global::KRPC.Core.Instance.HoldTick (CallContext.Client);
        }

        /// <summary>
        /// Let the held game advance by one tick, returning once it has.
        /// </summary>
        [KRPCProcedure]
        public static void NextTick ()
        {
            global::KRPC.Core.Instance.NextTick (CallContext.Client);
        }

        /// <summary>
        /// Stop holding the game's ticks.
        /// </summary>
        [KRPCProcedure]
        public static void ReleaseTick ()
        {
            global::KRPC.Core.Instance.ReleaseTick (CallContext.Client);
        }

        /// <summary>
        /// The number of times a saved game has been loaded.
        /// </summary>
        [KRPCProperty]
        public static uint GameStateLoads {
            get { return GameState.Loads; }
        }
    }
}
