// Stands in for the game engine's logging library Brutal.Logging.
using System;

namespace Brutal.Logging
{
    /// <summary>
    /// A named log category; lines go to standard error with the category and level.
    /// </summary>
    public sealed class LogCategory
    {
        public string Name { get; }

        LogCategory (string name)
        {
            Name = name;
        }

        public static LogCategory Make (string name) => new (name);

        public void Error (string message) => Write ("ERROR", message);
        public void Warning (string message) => Write ("WARNING", message);
        public void Info (string message) => Write ("INFO", message);
        public void Debug (string message) => Write ("DEBUG", message);

        void Write (string level, string message) => Console.Error.WriteLine ($"[{Name}] {level}: {message}");
    }
}
