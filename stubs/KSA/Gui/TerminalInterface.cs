// Stands in for the game engine's developer console (Brutal.ImGuiApi.Abstractions.TerminalInterface):
// its command libraries and the execution of a command line, whose output goes to OnOutput.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Brutal.ImGuiApi.Abstractions
{
    public enum TerminalInterfaceOutputType { Info, Error }

    public sealed class TerminalInterface
    {
        /// <summary>
        /// Commands by name.
        /// </summary>
        readonly IDictionary StaticCommandLibrary = new Dictionary<string, Func<TerminalInterface, string[], bool>> ();

        /// <summary>
        /// For each object that registered commands, its commands by name.
        /// </summary>
        readonly IDictionary CommandLibrary = new Dictionary<object, Dictionary<string, Func<TerminalInterface, string[], bool>>> ();

        public event Action<string, TerminalInterfaceOutputType> OnOutput;

        /// <summary>
        /// Adds a command to the command library.
        /// </summary>
        public void Register (string name, Func<TerminalInterface, string[], bool> run) => StaticCommandLibrary[name] = run;

        public void Print (string text, TerminalInterfaceOutputType type = TerminalInterfaceOutputType.Info)
        {
            OnOutput?.Invoke (text, type);
        }

        /// <summary>
        /// Run a command line: the first word names the command, the rest are its arguments.
        /// </summary>
        public bool Execute (string line)
        {
            var args = line.Split (' ', StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0)
                return false;
            var run = (Func<TerminalInterface, string[], bool>)StaticCommandLibrary[args[0]];
            foreach (IDictionary library in CommandLibrary.Values)
                run ??= (Func<TerminalInterface, string[], bool>)library[args[0]];
            if (run == null) {
                Print ("Unknown command: " + args[0], TerminalInterfaceOutputType.Error);
                return false;
            }
            return run (this, args);
        }
    }
}
