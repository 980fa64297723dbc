/*
 * Builds a copy of the game's stub assembly with one member renamed, points a mod host at it, and
 * checks that the compatibility popup names the RPCs affected. The host directory,
 * Directory.Build.props and the stub sources are copied into a fresh temporary directory,
 * rewriting LifeSupport on the way. The stub is then built with dotnet as version 1.1.0, directly
 * into the copied host. A Game started on that host is read until the popup text appears. The
 * temporary directory is deleted in the finally block even when a step fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace KRPC.Tests
{
    public class CompatibilityTests
    {
        /// <summary>
        /// On a game build of another version with UniverseRules.LifeSupport renamed, the
        /// compatibility popup lists the RPCs that use it, also those that use it through the
        /// mod's own helpers.
        /// </summary>
        [Fact]
        public void PopupListsRpcsThatUseAMissingGameMember ()
        {
            // The repository root comes from the "Root" metadata attribute on the assembly that
            // defines Game; First throws if it is absent.
            var root = typeof (Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute> ().First (x => x.Key == "Root").Value;
            // A Guid in "N" format (32 hex digits) makes each run's directory unique.
            var dir = Path.Combine (Path.GetTempPath (), "krpc-ksa-renamed-" + Guid.NewGuid ().ToString ("N"));
            try {
                var host = Path.GetDirectoryName (Game.ModHost);
                foreach (var file in Directory.GetFiles (host, "*", SearchOption.AllDirectories))
                    Copy (file, Path.Combine (dir, "host", Path.GetRelativePath (host, file)));
                Copy (Path.Combine (root, "Directory.Build.props"), Path.Combine (dir, "Directory.Build.props"));
                var stub = Path.Combine (root, "stubs", "KSA");
                // Build outputs under bin/ and obj/ are skipped. In the rewrite, \b and the
                // lookbehind rename LifeSupport only after "Rules.", "bool " or "{ ", so longer
                // names such as LifeSupportEnabled stay as they are.
                foreach (var file in Directory.GetFiles (stub, "*.cs*", SearchOption.AllDirectories).Where (x => !Regex.IsMatch (Path.GetRelativePath (stub, x), "^(bin|obj)/")))
                    File.WriteAllText (Copy (file, Path.Combine (dir, "KSA", Path.GetRelativePath (stub, file))),
                        Regex.Replace (File.ReadAllText (file), @"(?<=Rules\.|bool |\{ )LifeSupport\b", "LifeSupportRule"));
                // Uses the dotnet host named in DOTNET_HOST_PATH, or dotnet on the PATH. The -o
                // option writes the renamed KSA over the copy in the host directory.
                var build = Process.Start (new ProcessStartInfo (Environment.GetEnvironmentVariable ("DOTNET_HOST_PATH") ?? "dotnet",
                    new [] { "build", Path.Combine (dir, "KSA", "KSA.csproj"), "-p:Version=1.1.0", "-o", Path.Combine (dir, "host") }) { RedirectStandardOutput = true });
                var output = build.StandardOutput.ReadToEnd ();
                build.WaitForExit ();
                // On failure, the captured build log becomes the assertion message.
                Assert.True (build.ExitCode == 0, output);

                using var game = new Game (host: Path.Combine (dir, "host", "ModHost.dll"));
                // WaitFor returns the text drawn up to the popup header; the asserts below look
                // for the version line and the RPCs affected.
                var drawn = game.WaitFor ("Detected breakages:");
                Assert.Contains ("This is KSA 1.1.0", drawn);
                Assert.Contains ("KSA.LifeSupportEnabled", drawn);
                Assert.Contains ("KSA.Seat.Kitten", drawn);
                Assert.Contains ("KSA.HabitatZone.MissionSupplies", drawn);
            } finally {
                Directory.Delete (dir, true);
            }
        }

        /// <summary>
        /// Creates the target's parent directories first. File.Copy throws if the target already
        /// exists. Returns the target path so the caller can overwrite its contents.
        /// </summary>
        static string Copy (string from, string to)
        {
            Directory.CreateDirectory (Path.GetDirectoryName (to));
            File.Copy (from, to);
            return to;
        }
    }
}
