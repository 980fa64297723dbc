// Stands in for the game's flight-software toolchain (kFS): the C compiler and the KAsm assembler.
// Both build one tiny line language, one statement per line ("//", ";" and "#" start comments, a
// trailing ";" is ignored):
//   <type> <name> [= <number>]   a global variable (types: see GameTables)
//   add <name> <number>          adds to the global on every tick
//   print <text>                 writes a console line on every tick
//   trace <channel> <name>       records the global on a trace channel on every tick
//   halt                         ends the program
//   trap <code>                  stops the program with that trap code
//   include <file>               builds another file of the project in place
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using KSA.Kfs.Compiler;
using KSA.Kfs.Host.Views;

namespace KSA.Kfs.Compiler
{
    public enum Severity
    {
        Error,
        Warning
    }

    /// <summary>
    /// One problem found in a program, at a line and column (both counted from 1).
    /// </summary>
    public class Diagnostic
    {
        internal Diagnostic (Severity severity, string code, string file, int line, int col, string message, string hint)
        {
            Severity = severity;
            Code = code;
            File = file;
            Line = line;
            Col = col;
            Message = message;
            Hint = hint;
        }

        public Severity Severity { get; }
        public string Code { get; }
        public string File { get; }
        public int Line { get; }
        public int Col { get; }
        public string Message { get; }
        public string Hint { get; }

        public override string ToString () =>
            $"{File}({Line},{Col}): {Severity.ToString ().ToLowerInvariant ()} {Code}: {Message}" + (Hint is null ? "" : $" ({Hint})");
    }

    public class CompileInput
    {
        public Dictionary<string, string> Files { get; set; }
        public Part Part { get; set; }
        public GameTables Game { get; set; }
        public MemoryLayout Layout { get; set; }
        public string ProjectName { get; set; }
    }

    /// <summary>
    /// The outcome of a build: the image when there are no errors, otherwise null.
    /// </summary>
    public class CompileResult
    {
        internal CompileResult (byte[] image, IReadOnlyList<Diagnostic> diagnostics)
        {
            Image = image;
            Diagnostics = diagnostics;
        }

        public bool Ok => Image is not null;
        public byte[] Image { get; }
        public IReadOnlyList<Diagnostic> Diagnostics { get; }
    }

    public static class Compiler
    {
        /// <summary>
        /// Builds every *.c and *.kasm file of the input, in name order; other files are reached
        /// by include.
        /// </summary>
        public static CompileResult Compile (CompileInput input)
        {
            var sources = input.Files
                .Where (file => file.Key.EndsWith (".c", StringComparison.OrdinalIgnoreCase) || file.Key.EndsWith (".kasm", StringComparison.OrdinalIgnoreCase))
                .OrderBy (file => file.Key, StringComparer.Ordinal);
            return Builder.Build (sources, name => input.Files.TryGetValue (name, out var text) ? text : null,
                input.Game, input.Layout, input.ProjectName);
        }
    }
}

namespace KSA.Kfs.KAsm
{
    public class SourceFile
    {
        public SourceFile (string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }
        public string Text { get; }
    }

    public class Assembler
    {
        readonly GameTables tables;
        readonly MemoryLayout layout;

        public Assembler (GameTables tables, Part part, MemoryLayout layout)
        {
            this.tables = tables;
            this.layout = layout;
        }

        /// <summary>
        /// Gives the text of a project file by name, or null when there is none; used by include.
        /// </summary>
        public Func<string, string> ProjectFiles { get; set; }

        public CompileResult Assemble (List<SourceFile> sources) =>
            Builder.Build (sources.Select (source => KeyValuePair.Create (source.Name, source.Text)),
                name => ProjectFiles?.Invoke (name), tables, layout, "kasm");
    }
}

namespace KSA.Kfs
{
    /// <summary>
    /// A built program: its globals, their starting values, and the statements run on every tick.
    /// The image is this, as text.
    /// </summary>
    sealed class ProgramImage
    {
        internal sealed class Statement
        {
            public string File;
            public int Line;
            public string[] Args;
        }

        const string Magic = "KFS1";

        public readonly List<GlobalLeaf> Globals = new ();
        public readonly List<double> Initial = new ();
        public readonly List<Statement> Statements = new ();

        public int RamNeeded => Globals.Count == 0 ? 0 : Globals.Max (leaf => leaf.Address + leaf.Size);

        public GlobalLeaf Find (string path) => Globals.First (leaf => leaf.Path == path);

        public byte[] Encode (string project)
        {
            var text = new StringBuilder (Magic + "\t" + project + "\n");
            for (int i = 0; i < Globals.Count; i++) {
                var leaf = Globals[i];
                text.Append (string.Join ("\t", "G", leaf.Path, leaf.Kind, leaf.Size, leaf.Address, Initial[i].ToString ("R", CultureInfo.InvariantCulture))).Append ('\n');
            }
            foreach (var statement in Statements)
                text.Append (string.Join ("\t", new[] { "S", statement.File, statement.Line.ToString (CultureInfo.InvariantCulture) }.Concat (statement.Args))).Append ('\n');
            return Encoding.UTF8.GetBytes (text.ToString ());
        }

        /// <summary>
        /// Null when the bytes are not an image.
        /// </summary>
        public static ProgramImage Decode (byte[] image)
        {
            var lines = Encoding.UTF8.GetString (image ?? Array.Empty<byte> ()).Split ('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || !lines[0].StartsWith (Magic + "\t", StringComparison.Ordinal))
                return null;
            var program = new ProgramImage ();
            foreach (var line in lines.Skip (1)) {
                var fields = line.Split ('\t');
                if (fields[0] == "G") {
                    program.Globals.Add (new GlobalLeaf (fields[1], int.Parse (fields[4], CultureInfo.InvariantCulture),
                        int.Parse (fields[3], CultureInfo.InvariantCulture), Enum.Parse<LeafKind> (fields[2])));
                    program.Initial.Add (double.Parse (fields[5], CultureInfo.InvariantCulture));
                } else {
                    program.Statements.Add (new Statement {
                        File = fields[1], Line = int.Parse (fields[2], CultureInfo.InvariantCulture), Args = fields.Skip (3).ToArray () });
                }
            }
            return program;
        }
    }

    /// <summary>
    /// Parses the line language of the toolchain and lays out its globals in RAM.
    /// </summary>
    static class Builder
    {
        static readonly string[] Statements = { "add", "print", "trace", "halt", "trap", "include" };

        public static CompileResult Build (IEnumerable<KeyValuePair<string, string>> sources, Func<string, string> lookup,
            GameTables tables, MemoryLayout layout, string project)
        {
            var diagnostics = new List<Diagnostic> ();
            var program = new ProgramImage ();
            var names = new List<(string Name, ProgramImage.Statement At, int Col)> ();
            var files = sources.ToList ();
            var included = new HashSet<string> (files.Select (file => file.Key));
            var address = 0;

            void Report (Severity severity, string code, string file, int line, int col, string message, string hint = null) =>
                diagnostics.Add (new Diagnostic (severity, code, file, line, col, message, hint));

            bool Number (string token, string file, int line, int col, out double value)
            {
                if (double.TryParse (token, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return true;
                Report (Severity.Error, "E004", file, line, col, $"'{token}' is not a number");
                return false;
            }

            void Parse (string file, string text)
            {
                var halted = false;
                var lines = (text ?? "").Split ('\n');
                for (int i = 0; i < lines.Length; i++) {
                    var line = lines[i];
                    var comment = line.IndexOf ("//", StringComparison.Ordinal);
                    if (comment >= 0)
                        line = line.Substring (0, comment);
                    line = line.Replace ('\t', ' ').TrimEnd ().TrimEnd (';');
                    var trimmed = line.Trim ();
                    if (trimmed.Length == 0 || trimmed[0] == ';' || trimmed[0] == '#')
                        continue;
                    int number = i + 1, col = line.Length - line.TrimStart ().Length + 1;
                    var tokens = trimmed.Split (' ', StringSplitOptions.RemoveEmptyEntries);
                    var statement = new ProgramImage.Statement { File = file, Line = number, Args = tokens };
                    if (halted)
                        Report (Severity.Warning, "W001", file, number, col, "this statement is never reached", "it follows a halt");
                    if (tables.Types.TryGetValue (tokens[0], out var type)) {
                        if (!(tokens.Length == 2 || (tokens.Length == 4 && tokens[2] == "="))) {
                            Report (Severity.Error, "E007", file, number, col, "a global is declared as <type> <name> [= <number>]");
                            continue;
                        }
                        var initial = 0.0;
                        if (tokens.Length == 4 && !Number (tokens[3], file, number, col, out initial))
                            continue;
                        if (program.Globals.Any (leaf => leaf.Path == tokens[1])) {
                            Report (Severity.Error, "E003", file, number, col, $"'{tokens[1]}' is already declared");
                            continue;
                        }
                        // Each global is aligned to its own size.
                        var at = (address + type.Size - 1) / type.Size * type.Size;
                        if (at + type.Size > layout.RamSize) {
                            Report (Severity.Error, "E005", file, number, col, $"'{tokens[1]}' does not fit in RAM", $"the computer has {layout.RamSize} bytes");
                            continue;
                        }
                        address = at + type.Size;
                        program.Globals.Add (new GlobalLeaf (tokens[1], at, type.Size, type.Kind));
                        program.Initial.Add (initial);
                        continue;
                    }
                    switch (tokens[0]) {
                    case "include" when tokens.Length == 2:
                        var name = tokens[1].Trim ('"');
                        if (!included.Add (name))
                            break;
                        var includedText = lookup (name);
                        if (includedText is null)
                            Report (Severity.Error, "E006", file, number, col, $"cannot find '{name}'");
                        else
                            Parse (name, includedText);
                        break;
                    case "add" when tokens.Length == 3:
                        if (Number (tokens[2], file, number, col, out _)) {
                            names.Add ((tokens[1], statement, col));
                            program.Statements.Add (statement);
                        }
                        break;
                    case "trace" when tokens.Length == 3:
                        names.Add ((tokens[2], statement, col));
                        program.Statements.Add (statement);
                        break;
                    case "print" when tokens.Length >= 2:
                        statement.Args = new[] { "print", trimmed.Substring (5).Trim () };
                        program.Statements.Add (statement);
                        break;
                    case "halt" when tokens.Length == 1:
                        halted = true;
                        program.Statements.Add (statement);
                        break;
                    case "trap" when tokens.Length == 2:
                        if (int.TryParse (tokens[1], out var code) && code >= 1 && code <= 17)
                            program.Statements.Add (statement);
                        else
                            Report (Severity.Error, "E004", file, number, col, $"'{tokens[1]}' is not a trap code", "codes are 1 to 17");
                        break;
                    default:
                        Report (Severity.Error, Statements.Contains (tokens[0]) ? "E007" : "E001", file, number, col,
                            Statements.Contains (tokens[0]) ? $"wrong operands for '{tokens[0]}'" : $"unknown statement '{tokens[0]}'",
                            "statements are a declaration <type> <name> [= <number>], " + string.Join (", ", Statements));
                        break;
                    }
                }
            }

            foreach (var file in files)
                Parse (file.Key, file.Value);
            foreach (var (name, at, col) in names)
                if (!program.Globals.Any (leaf => leaf.Path == name))
                    Report (Severity.Error, "E002", at.File, at.Line, col, $"'{name}' is not declared");
            var image = program.Encode (project);
            if (image.Length > layout.ImageSize)
                Report (Severity.Error, "E008", files.FirstOrDefault ().Key, 1, 1, "the program is too large", $"the computer takes {layout.ImageSize} bytes");
            var ok = !diagnostics.Any (diagnostic => diagnostic.Severity == Severity.Error);
            return new CompileResult (ok ? image : null, diagnostics);
        }
    }
}
