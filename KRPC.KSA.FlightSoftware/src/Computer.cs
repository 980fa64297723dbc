using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using KRPC.KSA.Services;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.KSA.FlightSoftware;

/// <summary>
/// A handle keyed only on its vehicle: equality and hash go by the vehicle, so two handles to the
/// same vehicle are equal and can stand in for each other.
/// </summary>
[KRPCClass(Service = "KFS", GameScene = GameScene.Flight)]
public class Computer : Equatable<Computer>, IGameObjectState
{
    readonly Vehicle vehicle;

    internal Computer(Vehicle vehicle)
    {
        this.vehicle = vehicle;
    }

    /// <summary>
    /// Whether two objects reference the same in-game entity (including remote objects).
    /// </summary>
    public override bool Equals(Computer? other) => other is not null && vehicle.Equals(other.vehicle);

    /// <summary>
    /// Whether the vehicle is active.
    /// </summary>
    public GameObjectState GameObjectState => vehicle.GameObjectState;

    /// <summary>
    /// A hash code for the game object (including remote objects).
    /// </summary>
    public override int GetHashCode() => vehicle.GetHashCode();

    /// <summary>
    /// Looked up on every access rather than stored, so each call goes through the host the vehicle
    /// has at that moment.
    /// </summary>
    global::KSA.Kfs.KfsVehicleHost Host => global::KSA.Kfs.KfsVehicleHost.For (vehicle.InternalVehicle);
    global::KSA.Kfs.Host.VehicleComputer InternalComputer => Host.Computer;

    /// <summary>
    /// Compile a program without loading it, returning any diagnostics.
    /// Files named *.c are compiled as C; otherwise the files named *.kasm
    /// are assembled.
    /// </summary>
    [KRPCMethod]
    public IList<Diagnostic> Build(IDictionary<string, string> files)
    {
        KFS.CheckAvailable();
        return Compile(Host, files).Diagnostics.Select (ToDiagnostic).ToList();
    }

    /// <summary>
    /// Load a program into the computer. Builds it first; a build with errors is
    /// rejected whole, naming the errors. Load does not start it.
    /// </summary>
    [KRPCMethod]
    public void Load(IDictionary<string, string> files)
    {
        KFS.CheckAvailable();
        // One host serves both the build and the load, so the layout the image was built for is
        // the layout it is loaded with.
        var host = Host;
        var result = Compile(host, files);
        var image = result.Image;
        var diagnostics = result.Diagnostics;
        // A null image means the build failed. The message lists only the errors; warnings are
        // left out.
        if (image is null)
            throw new InvalidOperationException("The program has errors:\n" +
                string.Join("\n", diagnostics.Where(d => d.Severity == global::KSA.Kfs.Compiler.Severity.Error)));
        var layout = host.Layout;
        Run (host, c =>
        {
            var status = c.Load (image, layout);
            if (!status.Ok)
                throw new InvalidOperationException("The computer rejected the program: " + status);
        });
    }

    static (byte[]? Image, IReadOnlyList<global::KSA.Kfs.Compiler.Diagnostic> Diagnostics) Compile
        (global::KSA.Kfs.KfsVehicleHost host, IDictionary<string, string> files)
    {
        if (files is null)
            throw new ArgumentNullException(nameof(files));
        var tables = global::KSA.Kfs.KfsIntegration.Tables;
        var part = host.Computer.Part;
        var layout = host.Layout;

        // One .c file anywhere makes the whole set a C build. Every file, .kasm included, then
        // goes to the compiler.
        if (files.Keys.Any(name => name.EndsWith(".c", StringComparison.OrdinalIgnoreCase)))
        {
            var result = global::KSA.Kfs.Compiler.Compiler.Compile(new global::KSA.Kfs.Compiler.CompileInput
            {
                Files = new Dictionary<string, string>(files),
                Part = part,
                Game = tables,
                Layout = layout,
                ProjectName = "krpc",
            });
            return (result.Ok ? result.Image : null, result.Diagnostics);
        }

        // Only .kasm files are assembled. Other files are reached only by name through
        // ProjectFiles below, which returns null for a name not in the set.
        var sources = files
            .Where(file => file.Key.EndsWith(".kasm", StringComparison.OrdinalIgnoreCase))
            .Select(file => new global::KSA.Kfs.KAsm.SourceFile(file.Key, file.Value))
            .ToList();
        // An empty dictionary, or one with neither kind of file, fails here before the assembler
        // is built.
        if (sources.Count == 0)
            throw new ArgumentException("The program has no .c or .kasm file", nameof(files));
        var assembler = new global::KSA.Kfs.KAsm.Assembler(tables, part, layout)
        {
            ProjectFiles = name => files.TryGetValue(name, out var text) ? text : null,
        };
        var assembled = assembler.Assemble(sources);
        return (assembled.Ok ? assembled.Image : null, assembled.Diagnostics);
    }

    static Diagnostic ToDiagnostic(global::KSA.Kfs.Compiler.Diagnostic diagnostic) => new Diagnostic
    {
        Error = diagnostic.Severity == global::KSA.Kfs.Compiler.Severity.Error,
        Code = diagnostic.Code,
        File = diagnostic.File,
        Line = diagnostic.Line,
        Column = diagnostic.Col,
        Message = diagnostic.Message,
        Hint = diagnostic.Hint,
    };

    /// <summary>
    /// Start the computer running. Requires a loaded program.
    /// </summary>
    [KRPCMethod]
    public void Start() => Run(Host, c =>
    {
        // Start and Reset differ only in the reset cause. TryStart returning false is read as no
        // program loaded.
        if (!c.TryStart (c.DispatchTimeNs, global::KSA.Kfs.Vm.ResetCause.Start))
            throw new InvalidOperationException("No program is loaded");
    });

    /// <summary>
    /// Restart the loaded program.
    /// </summary>
    [KRPCMethod]
    public void Reset() => Run(Host, c =>
    {
        if (!c.TryStart (c.DispatchTimeNs, global::KSA.Kfs.Vm.ResetCause.Manual))
            throw new InvalidOperationException("No program is loaded");
    });

    /// <summary>
    /// Stop the computer.
    /// </summary>
    [KRPCMethod]
    public void Stop() => Run(Host, c => c.Stop());

    /// <summary>
    /// Kill the running program.
    /// </summary>
    [KRPCMethod]
    public void Kill() => Run(Host, c => c.KillSwitch());

    /// <summary>
    /// Shared between the server thread and the flight thread. Error is written before the volatile
    /// Done, so a reader that sees Done true also sees Error.
    /// </summary>
    sealed class Request
    {
        public volatile bool Done;
        public Exception? Error;
    }

    /// <summary>
    /// The flight thread runs the step. Waiting for it would stall the server as
    /// surely as running it there would, so the wait is a yield instead.
    /// </summary>
    void Run(global::KSA.Kfs.KfsVehicleHost host, Action<global::KSA.Kfs.Host.VehicleComputer> action)
    {
        KFS.CheckAvailable();
        var request = new Request();
        // Runs on the flight thread. Exceptions are caught and carried back, so they reach the
        // client instead of the flight loop.
        host.Computer.Enqueue(c =>
        {
            try
            {
                action ((global::KSA.Kfs.Host.VehicleComputer) c);
            }
            catch (Exception e)
            {
                request.Error = e;
            }
            request.Done = true;
        });
        Wait(request);
    }

	/// <summary>
	/// The vehicle value is discarded; the read is kept so its getter runs before each retry, and a
	/// kFS switched off ends the wait with an error instead of yielding forever.
	/// </summary>
	void CheckTicking()
	{
		_ = vehicle.InternalVehicle;
		KFS.CheckAvailable();
	}

	/// <summary>
	/// The yield re-enters Wait on a later server pass until Done is set. Capture and Throw keep
	/// the original stack trace of a failure from the flight thread.
	/// </summary>
	void Wait(Request request)
	{
		if (!request.Done)
		{
			CheckTicking ();
            throw new YieldException<Action>(() => Wait (request));
		}
        if (request.Error is not null)
			ExceptionDispatchInfo.Capture(request.Error).Throw();
	}

    /// <summary>
    /// The computer's place in its life.
    /// </summary>
    [KRPCProperty]
    public ComputerState State => (ComputerState)InternalComputer.State;
    /// <summary>
    /// Who drives the flight-software inputs.
    /// </summary>
    [KRPCProperty]
    public ControlMode Mode => (ControlMode)InternalComputer.Mode;

    /// <summary>
    /// Whether the program is actually applying anything to the craft; false
    /// while kFS is off.
    /// </summary>
    [KRPCProperty]
    public bool UnderControl => global::KSA.Kfs.KfsPrototype.Enabled && InternalComputer.UnderKfsControl;
    /// <summary>
    /// Ticks the computer runs per second.
    /// </summary>
    [KRPCProperty]
    public int TickRate => InternalComputer.TickHz;
    /// <summary>
    /// Cycles consumed in the last computer tick.
    /// </summary>
    [KRPCProperty]
    public long CyclesUsed => InternalComputer.Snapshot.CyclesUsed;
    /// <summary>
    /// Cycles the computer may use in a tick.
    /// </summary>
    [KRPCProperty]
    public long CycleBudget => InternalComputer.Snapshot.Budget;
    /// <summary>
    /// Ticks that ran out of cycles before the program asked to suspend.
    /// </summary>
    [KRPCProperty]
    public long Overruns => InternalComputer.Snapshot.Overruns;

    /// <summary>
    /// What stopped the running program, if the computer is in a trap.
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public Trap? Trap
    {
        get
        {
            var trap = InternalComputer.Snapshot.Trap;
            if (trap is null)
                return null;
            return new Trap
            {
                Code = (TrapCode)trap.Code,
                Function = trap.Function,
                File = trap.File,
                Line = trap.Line,
            };
        }
    }

    /// <summary>
    /// Why the computer cannot accept a program, or null when it can.
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public string? Fault => InternalComputer.HostFault;

    /// <summary>
    /// The console since the computer was last cleared, the text of each line.
    /// </summary>
    [KRPCProperty]
    public IList<string> Log => InternalComputer.Console.Snapshot().Select(line => line.Text).ToList();

    /// <summary>
    /// Empty the console.
    /// </summary>
    [KRPCMethod]
    public void ClearLog() => Run(Host, c => c.Console.Clear());

    /// <summary>
    /// The paths to the program's global variables.
    /// </summary>
    [KRPCProperty]
    public IList<string> Globals => InternalComputer.Leaves.Select(leaf => leaf.Path).ToList();

    /// <summary>
    /// Exact, case-sensitive match on the path, and the first match wins. An unknown path raises
    /// ArgumentException.
    /// </summary>
    static global::KSA.Kfs.Host.Views.GlobalLeaf Leaf(global::KSA.Kfs.Host.HostComputer computer, string path)
    {
        foreach (var item in computer.Leaves)
        {
            if (item.Path == path)
                return item;
        }
        throw new ArgumentException("The program has no global variable " + path);
    }

    /// <summary>
    /// One global variable end to end: path to number. The globals need the VM's
    /// view of memory, which the computer copies out of the VM between its
    /// ticks, so a read asks for that copy and yields until it is there.
    /// </summary>
    [KRPCMethod]
    public double ReadGlobal(string path)
    {
        KFS.CheckAvailable();
        var computer = InternalComputer;
        var leaf = Leaf (computer, path);
        // The request only takes effect between ticks. Until then the snapshot may be null or too
        // short: a leaf at address 100 with size 4 needs at least 104 bytes, and anything shorter
        // yields and retries.
        computer.WantRam();
        var ram = computer.Snapshot.Ram;
        if (ram is null || ram.Length < leaf.Address + leaf.Size)
        {
            CheckTicking();
            throw new YieldException<Func<double>>(() => ReadGlobal (path));
        }
        return leaf.Read(ram);
    }

    /// <summary>
    /// Write values to the program's global variables, packed little-endian.
    /// A value that does not fit its variable raises an error, and then nothing
    /// is written.
    /// </summary>
    [KRPCMethod]
    public void WriteGlobals(IDictionary<string, double> values)
    {
        if (values is null)
            throw new ArgumentNullException(nameof(values));
        var computer = InternalComputer;
        // Paths are checked here so an unknown one fails before anything is queued. Inside the
        // step they are looked up again against the computer the step runs on.
        foreach (var path in values.Keys)
            Leaf(computer, path);
        Run(Host, c =>
        {
            // Every value packs before the first goes into the VM, so an
            // unpackable value writes nothing.
            var writes = values.Select(x =>
            {
                var leaf = Leaf (c, x.Key);
                return (Address: leaf.Address, Bytes: Encode(leaf, x.Value));
            }).ToList();
            foreach (var (address, bytes) in writes)
                c.Machine.WriteRam(address, bytes);
            c.Republish();
        });
    }

    /// <summary>
    /// Returns exactly leaf.Size bytes, little-endian. Floats of size 8 are written as doubles and
    /// any other size as singles. Booleans take only 0 or 1, and integers must be whole and in
    /// range.
    /// </summary>
    static byte[] Encode(global::KSA.Kfs.Host.Views.GlobalLeaf leaf, double value)
    {
        var bytes = new byte[leaf.Size];
        if (leaf.Kind == global::KSA.Kfs.Host.Views.LeafKind.Float)
        {
            if (leaf.Size == 8)
                BinaryPrimitives.WriteDoubleLittleEndian (bytes, value);
            else
                BinaryPrimitives.WriteSingleLittleEndian (bytes, (float) value);
            return bytes;
        }
        if (leaf.Kind == global::KSA.Kfs.Host.Views.LeafKind.Bool)
        {
            if (value is not (0 or 1))
                throw new ArgumentException(value + " does not fit in " + leaf.Path);
            bytes[0] = value != 0 ? (byte) 1 : (byte) 0;
            return bytes;
        }
        // NaN fails here, since NaN never equals itself. Infinities pass this check but fail the
        // range check.
        if (value != Math.Floor(value))
            throw new ArgumentException(leaf.Path + " is an integer, and " + value + " is not");
        var width = leaf.Size * 8;
        var raw = new byte[8];
        if (leaf.Kind == global::KSA.Kfs.Host.Views.LeafKind.SInt)
        {
            // Powers of two are exact in a double. For a size of 2 the width is 16 and half is
            // 32768, so -32768 to 32767 fit. The bounds also keep the long and ulong casts below
            // in range, even for a size of 8.
            var half = Math.Pow(2, width - 1);
            if (value < -half || value >= half)
                throw new ArgumentException(value + " does not fit in " + leaf.Path);
            BinaryPrimitives.WriteInt64LittleEndian (raw, (long) value);
        }
        else
        {
            if (value < 0 || value >= Math.Pow(2, width))
                throw new ArgumentException(value + " does not fit in " + leaf.Path);
            BinaryPrimitives.WriteUInt64LittleEndian (raw, (ulong) value);
        }
        // The low bytes come first in little-endian, so truncating the 8-byte value to Size bytes
        // keeps the value, two's complement included: -1 in 2 bytes is FF FF.
        Array.Copy(raw, bytes, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// The channels the program has traced.
    /// </summary>
    [KRPCProperty]
    public IList<string> TraceChannels => InternalComputer.Traces.Channels.ToList();

    /// <summary>
    /// The newest sample the program traced to a channel. A channel not traced to
    /// yet raises an error.
    /// </summary>
    [KRPCMethod]
    public float Trace(string channel)
    {
        var samples = new List<global::KSA.Kfs.Host.Services.TraceSample>(1);
        InternalComputer.Traces.CopyLast(channel, 1, samples);
        // A list left empty means the channel has no sample yet. That covers an unknown channel
        // too.
        if (samples.Count == 0)
            throw new ArgumentException("The program has not traced to " + channel);
        return samples[0].Value;
    }
}
