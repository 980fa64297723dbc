namespace KRPC.Service.Scanner
{
    /// <summary>
    /// A class of a service.
    /// </summary>
    public sealed class ClassSignature
    {
        internal ClassSignature (string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
