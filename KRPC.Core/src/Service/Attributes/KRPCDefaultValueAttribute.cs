using System;
using System.Reflection;

namespace KRPC.Service.Attributes
{
    /// <summary>
    /// Gives a parameter a default value that C# cannot write as a constant: the value returned by
    /// the <c>public static object Create ()</c> method of the given type.
    /// </summary>
    [AttributeUsage (AttributeTargets.Parameter)]
    public sealed class KRPCDefaultValueAttribute : Attribute
    {
        readonly Type type;

        public KRPCDefaultValueAttribute (Type t)
        {
            type = t;
        }

        /// <summary>
        /// A new default value on each read.
        /// </summary>
        public object Value {
            get {
                var create = type.GetMethod ("Create", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (create == null)
                    throw new ServiceException (type + " has no public static Create () method");
                return create.Invoke (null, null);
            }
        }
    }
}
