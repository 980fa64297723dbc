using System;
using KRPC.Service.Scanner;
using System.Reflection;

namespace KRPC.Service
{
    /// <summary>
    /// Exception raised for problems with services.
    /// </summary>
    class ServiceException : Exception
    {
        /// <summary>
        /// The assembly that the problem occurred in or
        /// <c>null</c> if it is not known.
        /// </summary>
        public Assembly Assembly { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceException"/> class.
        /// </summary>
        public ServiceException () : base ()
        {
            // Records the assembly the scanner is processing at construction time. An exception
            // created outside a scan gets whatever CurrentAssembly holds then.
            Assembly = Scanner.Scanner.CurrentAssembly;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceException"/> class.
        /// </summary>
        public ServiceException (string message) : base (message)
        {
            Assembly = Scanner.Scanner.CurrentAssembly;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceException"/> class.
        /// </summary>
        public ServiceException (string message, Exception innerException) : base (message, innerException)
        {
            Assembly = Scanner.Scanner.CurrentAssembly;
        }
    }
}
