namespace KRPC.Service
{
    /// <summary>
    /// One step of a path into a type: the type argument at <see cref="Index"/> of a generic
    /// type, such as the element of a list or an item of a tuple.
    /// </summary>
    public struct Position
    {
        public Position (int index)
        {
            Index = index;
        }

        /// <summary>
        /// The index of the type argument.
        /// </summary>
        public int Index { get; private set; }
    }
}
