namespace KRPC.Service
{
    /// <summary>
    /// The return type of a procedure that returns an event. Such a procedure cannot be
    /// streamed.
    /// </summary>
    public sealed class Event
    {
        Event ()
        {
        }
    }
}
