/*
 * Loads the gRPC server's assemblies in a separate load context. The constructor picks a platform
 * directory named after the OS and process architecture and throws PlatformNotSupportedException
 * on any other OS or when that directory is missing. Load looks for the requested assembly name as
 * a dll first in the main directory and then in the platform one. Anything found in neither is
 * resolved by the parent context.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace KRPC.KSA
{
    /// <summary>
    /// Loads the gRPC server and its dependencies, overriding dependency versions clashing with
    /// versions KSA loads, and looking for native libraries in the platform specific directory.
    /// </summary>
    sealed class GrpcLoadContext : AssemblyLoadContext
    {
        readonly string[] directories;
        readonly AssemblyLoadContext parent;

        public GrpcLoadContext (string directory, AssemblyLoadContext parent) : base ("kRPC.KSA.Grpc")
        {
            this.parent = parent;
            string platform;
            if (OperatingSystem.IsWindows ())
                platform = "win";
            else if (OperatingSystem.IsLinux ())
                platform = "linux";
            else if (OperatingSystem.IsMacOS ())
                platform = "osx";
            else
                platform = null;
            // For example X64 becomes "x64", giving "linux-x64" on 64 bit Linux.
            var architecture = RuntimeInformation.ProcessArchitecture.ToString ().ToLowerInvariant ();
            var platformDirectory = Path.Combine (directory, platform + "-" + architecture);
            if (platform == null || !Directory.Exists (platformDirectory))
                throw new PlatformNotSupportedException ("The gRPC server does not run on " + RuntimeInformation.RuntimeIdentifier);

            directories = new string[] { directory, platformDirectory };
        }

        protected override Assembly Load (AssemblyName name)
        {
            // The main directory is searched first, so a dll there wins over one of the same name
            // in the platform directory.
            foreach (var directory in directories) {
                var path = Path.Combine (directory, name.Name + ".dll");
                if (File.Exists (path))
                    return LoadFromAssemblyPath (path);
            }
            return parent.LoadFromAssemblyName (name);
        }
    }
}
