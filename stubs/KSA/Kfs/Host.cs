// Stands in for the game's flight computer (kFS host): a tiny machine that runs a built program's
// statements once per tick, with its RAM, console, traces and the views of its global variables.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using KSA.Kfs.Host.Services;
using KSA.Kfs.Host.Views;
using KSA.Kfs.Vm;

namespace KSA.Kfs.Host
{
    /// <summary>
    /// Same order as the service's ComputerState.
    /// </summary>
    public enum ComputerState
    {
        NoSoftware,
        Standby,
        Boot,
        Running,
        Idle,
        Halted
    }

    /// <summary>
    /// Same order as the service's ControlMode.
    /// </summary>
    public enum ControlMode
    {
        Pilot,
        FullControl
    }

    /// <summary>
    /// A computer seen through its loaded program.
    /// </summary>
    public class HostComputer
    {
        internal ProgramImage Program;

        public IReadOnlyList<GlobalLeaf> Leaves => (IReadOnlyList<GlobalLeaf>)Program?.Globals ?? Array.Empty<GlobalLeaf> ();
    }

    /// <summary>
    /// The flight computer of a vehicle. Requests are queued from any thread and run on the flight
    /// thread at the next frame, before the program ticks.
    /// </summary>
    public class VehicleComputer : HostComputer
    {
        const long CycleBudget = 100;

        readonly ConcurrentQueue<Action<HostComputer>> queue = new ();
        double pendingTicks;
        long cyclesUsed;
        long overruns;
        TrapInfo trap;
        bool ramWanted;

        internal VehicleComputer (Part part)
        {
            Part = part;
        }

        /// <summary>
        /// The part that carries the computer.
        /// </summary>
        public Part Part { get; }

        public ComputerState State { get; private set; }

        public ControlMode Mode { get; private set; }

        public bool UnderKfsControl => Mode == ControlMode.FullControl && State is ComputerState.Boot or ComputerState.Running;

        public int TickHz => 20;

        /// <summary>
        /// The computer's clock: the time of its next tick, in nanoseconds.
        /// </summary>
        public long DispatchTimeNs { get; private set; }

        public ComputerSnapshot Snapshot { get; private set; } = new (0, CycleBudget, 0, null, null);

        /// <summary>
        /// Why the computer cannot accept a program, or null; set by the game.
        /// </summary>
        public string HostFault { get; set; }

        public ComputerConsole Console { get; } = new ();

        public Machine Machine { get; private set; }

        public TraceStore Traces { get; } = new ();

        public void Enqueue (Action<HostComputer> action) => queue.Enqueue (action);

        public LoadStatus Load (byte[] image, MemoryLayout layout)
        {
            if (HostFault is not null)
                return new LoadStatus (false, HostFault);
            var program = ProgramImage.Decode (image);
            if (program is null)
                return new LoadStatus (false, "the image is not a program");
            if (image.Length > layout.ImageSize || program.RamNeeded > layout.RamSize)
                return new LoadStatus (false, "the program does not fit the computer");
            Program = program;
            Machine = new Machine (layout.RamSize);
            Machine.Reset (program);
            State = ComputerState.Standby;
            Mode = ControlMode.Pilot;
            Restart ();
            return new LoadStatus (true, "loaded");
        }

        /// <summary>
        /// False when no program is loaded.
        /// </summary>
        public bool TryStart (long timeNs, ResetCause cause)
        {
            if (Program is null)
                return false;
            Machine.Reset (Program);
            DispatchTimeNs = timeNs;
            State = ComputerState.Boot;
            Mode = ControlMode.FullControl;
            Restart ();
            Console.Write ("reset: " + cause);
            return true;
        }

        public void Stop ()
        {
            if (Program is not null)
                State = ComputerState.Standby;
            Mode = ControlMode.Pilot;
        }

        public void KillSwitch ()
        {
            if (Program is not null)
                State = ComputerState.Halted;
            Mode = ControlMode.Pilot;
        }

        internal void HandBack () => Mode = ControlMode.Pilot;

        /// <summary>
        /// Asks for a copy of RAM in the snapshot made at the next frame.
        /// </summary>
        public void WantRam () => ramWanted = true;

        /// <summary>
        /// Publishes a snapshot with RAM as it is now, e.g. after writing to it.
        /// </summary>
        public void Republish () => Publish (true);

        void Restart ()
        {
            cyclesUsed = overruns = 0;
            trap = null;
            pendingTicks = 0;
            Traces.Clear ();
            Publish (false);
        }

        void Publish (bool withRam) =>
            Snapshot = new ComputerSnapshot (cyclesUsed, CycleBudget, overruns, trap, withRam && Machine is not null ? (byte[])Machine.Ram.Clone () : null);

        internal void Tick (double dt, bool enabled)
        {
            while (queue.TryDequeue (out var action))
                action (this);
            if (enabled && State is ComputerState.Boot or ComputerState.Running) {
                // At most a second of ticks per frame, so a long frame does not stall the game.
                pendingTicks = Math.Min (pendingTicks + dt * TickHz, TickHz);
                for (; pendingTicks >= 1 && State is ComputerState.Boot or ComputerState.Running; pendingTicks--)
                    Step ();
            }
            Publish (ramWanted);
            ramWanted = false;
        }

        /// <summary>
        /// One tick: every statement once, one cycle each, up to the budget.
        /// </summary>
        void Step ()
        {
            State = ComputerState.Running;
            DispatchTimeNs += 1_000_000_000L / TickHz;
            cyclesUsed = 0;
            foreach (var statement in Program.Statements) {
                if (cyclesUsed == CycleBudget) {
                    overruns++;
                    return;
                }
                cyclesUsed++;
                var args = statement.Args;
                switch (args[0]) {
                case "add":
                    var leaf = Program.Find (args[1]);
                    if (!Machine.TryWrite (leaf, leaf.Read (Machine.Ram) + double.Parse (args[2], System.Globalization.CultureInfo.InvariantCulture)))
                        trap = new TrapInfo (2, statement.File, statement.Line);
                    break;
                case "print":
                    Console.Write (args[1]);
                    break;
                case "trace":
                    Traces.Add (args[1], (float)Program.Find (args[2]).Read (Machine.Ram));
                    break;
                case "halt":
                    State = ComputerState.Idle;
                    Mode = ControlMode.Pilot;
                    return;
                case "trap":
                    trap = new TrapInfo (int.Parse (args[1]), statement.File, statement.Line);
                    break;
                }
                if (trap is not null) {
                    State = ComputerState.Halted;
                    Mode = ControlMode.Pilot;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The computer's figures as of its last tick; Ram is a copy, present only when it was asked for.
    /// </summary>
    public class ComputerSnapshot
    {
        internal ComputerSnapshot (long cyclesUsed, long budget, long overruns, TrapInfo trap, byte[] ram)
        {
            CyclesUsed = cyclesUsed;
            Budget = budget;
            Overruns = overruns;
            Trap = trap;
            Ram = ram;
        }

        public long CyclesUsed { get; }
        public long Budget { get; }
        public long Overruns { get; }
        public TrapInfo Trap { get; }
        public byte[] Ram { get; }
    }

    /// <summary>
    /// What stopped the program: a trap code (1 to 17) and where. The tiny language has one
    /// function, "main".
    /// </summary>
    public class TrapInfo
    {
        internal TrapInfo (int code, string file, int line)
        {
            Code = code;
            File = file;
            Line = line;
        }

        public int Code { get; }
        public string Function => "main";
        public string File { get; }
        public int Line { get; }
    }

    public class LoadStatus
    {
        internal LoadStatus (bool ok, string message)
        {
            Ok = ok;
            this.message = message;
        }

        readonly string message;

        public bool Ok { get; }

        public override string ToString () => message;
    }

    public class ConsoleLine
    {
        internal ConsoleLine (string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>
    /// The newest console lines (at most 200).
    /// </summary>
    public class ComputerConsole
    {
        readonly List<ConsoleLine> lines = new ();

        public ConsoleLine[] Snapshot ()
        {
            lock (lines)
                return lines.ToArray ();
        }

        public void Clear ()
        {
            lock (lines)
                lines.Clear ();
        }

        internal void Write (string text)
        {
            lock (lines) {
                lines.Add (new ConsoleLine (text));
                if (lines.Count > 200)
                    lines.RemoveAt (0);
            }
        }
    }

    /// <summary>
    /// The computer's RAM.
    /// </summary>
    public class Machine
    {
        internal Machine (int size)
        {
            Ram = new byte[size];
        }

        internal byte[] Ram { get; }

        public void WriteRam (int address, byte[] bytes) => Array.Copy (bytes, 0, Ram, address, bytes.Length);

        internal void Reset (ProgramImage program)
        {
            Array.Clear (Ram);
            for (int i = 0; i < program.Globals.Count; i++)
                TryWrite (program.Globals[i], program.Initial[i]);
        }

        /// <summary>
        /// False, writing nothing, when the value does not fit the global.
        /// </summary>
        internal bool TryWrite (GlobalLeaf leaf, double value)
        {
            var span = Ram.AsSpan (leaf.Address, leaf.Size);
            if (leaf.Kind == LeafKind.Float) {
                if (leaf.Size == 8)
                    BinaryPrimitives.WriteDoubleLittleEndian (span, value);
                else
                    BinaryPrimitives.WriteSingleLittleEndian (span, (float)value);
                return true;
            }
            var bits = leaf.Size * 8;
            var (low, high) = leaf.Kind == LeafKind.SInt ? (-Math.Pow (2, bits - 1), Math.Pow (2, bits - 1)) : (0.0, leaf.Kind == LeafKind.Bool ? 2 : Math.Pow (2, bits));
            if (!(value >= low && value < high) || value != Math.Floor (value))
                return false;
            Span<byte> raw = stackalloc byte[8];
            if (leaf.Kind == LeafKind.SInt)
                BinaryPrimitives.WriteInt64LittleEndian (raw, (long)value);
            else
                BinaryPrimitives.WriteUInt64LittleEndian (raw, (ulong)value);
            raw.Slice (0, leaf.Size).CopyTo (span);
            return true;
        }
    }

    /// <summary>
    /// The samples traced to each channel (at most 1000 per channel), channels in first-traced order.
    /// </summary>
    public class TraceStore
    {
        readonly Dictionary<string, List<TraceSample>> samples = new ();
        readonly List<string> channels = new ();

        public IReadOnlyList<string> Channels
        {
            get {
                lock (samples)
                    return channels.ToArray ();
            }
        }

        /// <summary>
        /// Appends the newest samples of the channel, at most count, oldest first; nothing for a
        /// channel not traced to.
        /// </summary>
        public void CopyLast (string channel, int count, List<TraceSample> into)
        {
            lock (samples) {
                if (samples.TryGetValue (channel, out var list))
                    into.AddRange (list.Skip (Math.Max (0, list.Count - count)));
            }
        }

        internal void Add (string channel, float value)
        {
            lock (samples) {
                if (!samples.TryGetValue (channel, out var list)) {
                    samples[channel] = list = new List<TraceSample> ();
                    channels.Add (channel);
                }
                list.Add (new TraceSample (value));
                if (list.Count > 1000)
                    list.RemoveAt (0);
            }
        }

        internal void Clear ()
        {
            lock (samples) {
                samples.Clear ();
                channels.Clear ();
            }
        }
    }
}

namespace KSA.Kfs.Host.Views
{
    public enum LeafKind
    {
        Float,
        Bool,
        SInt,
        UInt
    }

    /// <summary>
    /// One global variable of the loaded program: where it lives in RAM and how it is stored.
    /// </summary>
    public class GlobalLeaf
    {
        internal GlobalLeaf (string path, int address, int size, LeafKind kind)
        {
            Path = path;
            Address = address;
            Size = size;
            Kind = kind;
        }

        public string Path { get; }
        public int Address { get; }
        public int Size { get; }
        public LeafKind Kind { get; }

        /// <summary>
        /// The value in a copy of RAM, little-endian.
        /// </summary>
        public double Read (byte[] ram)
        {
            var span = ram.AsSpan (Address, Size);
            if (Kind == LeafKind.Float)
                return Size == 8 ? BinaryPrimitives.ReadDoubleLittleEndian (span) : BinaryPrimitives.ReadSingleLittleEndian (span);
            Span<byte> raw = stackalloc byte[8];
            span.CopyTo (raw);
            // Sign extension for signed values shorter than 8 bytes.
            if (Kind == LeafKind.SInt && (span[Size - 1] & 0x80) != 0)
                raw.Slice (Size).Fill (0xFF);
            return Kind == LeafKind.SInt ? BinaryPrimitives.ReadInt64LittleEndian (raw) : BinaryPrimitives.ReadUInt64LittleEndian (raw);
        }
    }
}

namespace KSA.Kfs.Host.Services
{
    public readonly struct TraceSample
    {
        public TraceSample (float value)
        {
            Value = value;
        }

        public float Value { get; }
    }
}
