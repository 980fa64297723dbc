using System;

namespace KRPC.Server.HTTP
{
    /// <summary>
    /// A JSON number, kept as its text so that no precision is lost before the type it is
    /// converted to is known.
    /// </summary>
    internal sealed class JsonNumber
    {
        public JsonNumber (string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public override string ToString ()
        {
            return Text;
        }
    }

    /// <summary>
    /// Text that is not valid JSON.
    /// </summary>
    internal sealed class JsonException : Exception
    {
        public JsonException (string message) : base (message)
        {
        }
    }
}
