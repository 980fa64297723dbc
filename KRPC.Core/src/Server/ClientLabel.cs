namespace KRPC.Server
{
    /// <summary>
    /// How clients are named in log messages.
    /// </summary>
    public static class ClientLabel
    {
        /// <summary>
        /// The client's address and the start of its id, which tells apart clients from the same
        /// address.
        /// </summary>
        public static string Label (IClient client)
        {
            if (client == null)
                return "<none>";
            return client.Address + " [" + client.Guid.ToString ("N").Substring (0, 8) + "]";
        }
    }
}
