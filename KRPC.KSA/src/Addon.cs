using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using System.Runtime.CompilerServices;
using StarMap.API;
using Brutal.Logging;
using HarmonyLib;
using KRPC.KSA.Utils;
using KRPC.KSA.UI;
using KSA;
using StarMap.API.Services;
using Logger = KRPC.Utils.Logger;

namespace KRPC.KSA
{
    /// <summary>
    /// kRPC mod entrypoint.
    /// </summary>
    [StarMapMod]
    public sealed class Addon
    {
        static Addon instance;

        readonly string modDirectory;
        readonly IModMenuService menu;
        Core core;
        ConfigurationFile config;
        KRPC.Server.ClientRequestingConnectionEventArgs connectionRequest;
        GrpcLoadContext grpcContext;
        bool updatedThisFrame;
        IList<string> breakages;
        bool showCompatibilityWarning;
        PromptPopup connectingPrompt;
        readonly Harmony harmony = new Harmony("kRPC");
        /// <summary>
        /// Starts at 1 so that Unpause before any Pause resumes at normal speed.
        /// </summary>
        double unpausedSpeed = 1;

        /// <summary>
        /// Construct the entrypoint. Performs no game work.
        /// <see cref="OnAllModsLoaded"/> is the earliest safe point to do anything.
        /// </summary>
        public Addon(IModMenuService menu)
        {
            instance = this;
            this.menu = menu;
            modDirectory = System.IO.Path.GetDirectoryName(typeof(Addon).Assembly.Location);
        }

        /// <summary>
        /// Invoked when all mods have been loaded by the game. The earliest point at which the game's
        /// assemblies and objects are guaranteed to exist. kRPC installs all of its hooks and services here.
        /// </summary>
        [StarMapAllModsLoaded]
        public void OnAllModsLoaded()
        {
            InitLogger();
            // The logger goes first so that loading messages are written. The serial-port resolver
            // and the service assemblies are set up before Core.Instance and the servers are first
            // used.
            ResolveSerialPortsNative();
            LoadServiceAssemblies();

            core = Core.Instance;
            var v = typeof(Addon).Assembly.GetName().Version;
            core.Version = $"{v.Major}.{v.Minor}.{v.Build}";

            config = new ConfigurationFile(ConfigurationFile.DefaultPath);
            config.Load();
            foreach (var s in config.Configuration.Servers)
            {
                // A server with a bad configuration is logged and skipped, so the other servers
                // are still added.
                try { core.Add(CreateServer(s)); }
                catch (Exception e) { Logger.WriteLine("Failed to create server '" + s.Name + "': " + e, Logger.Severity.Error); }
            }
            core.OnClientRequestingConnection += OnClientRequestingConnection;

            KRPC.Service.CallContext.GameScene = KRPC.Service.GameScene.Menu;
            KRPC.Service.CallContext.IsPaused = Universe.IsPaused;
            KRPC.Service.CallContext.Pause = Pause;
            KRPC.Service.CallContext.Unpause = Unpause;

            // If this patch fails, OnAfterFrame still calls Update once per frame, after the frame
            // instead of before the solvers.
            TryPatch("Universe.ExecuteNextVehicleSolvers", "the server updates after each frame instead",
                () => harmony.Patch(Required(typeof(Universe), nameof(Universe.ExecuteNextVehicleSolvers)),
                    prefix: Hook(nameof(BeforeVehicleSolvers))));
            TryPatch("Universe.DeserializeSave", new[] { "KRPC.GameStateLoads" }, () => harmony.Patch(
                Required(typeof(Universe), nameof(Universe.DeserializeSave)),
                postfix: Hook(nameof(AfterSaveLoaded))));
            TryPatch("the tank transfer window checks", new[] { "KSA.Tank.TransferMode" }, PatchTankTransfers);
            TryPatch("Program.OnPreRender", new[]
                {
                    "KSA.Drawing.AddLine",
                    "KSA.Drawing.AddDirection",
                    "KSA.Drawing.AddPolyline",
                    "KSA.Drawing.AddCircle",
                    "KSA.Drawing.AddArc",
                    "KSA.Drawing.AddBox",
                    "KSA.Drawing.AddSphere",
                },
                () => harmony.Patch(Required(typeof(Program), nameof(Program.OnPreRender)),
                    prefix: Hook(nameof(BeforePreRender))));

            // MainWindow is null until the first GUI pass, so selecting this menu item before then
            // does nothing.
            menu.AddModMenuItem("kRPC", () =>
            {
                MainWindow?.SetShown(true);
            });
            TryPatch("ImGuiWindow.OnDrawUiConsole", "kRPC windows open at the game's size",
                () => ConsoleWindow.Patch(harmony));

            if (config.Configuration.AutoStartServers)
            {
                Logger.WriteLine("Auto-starting server", Logger.Severity.Information);
                try { core.StartAll(); }
                catch (KRPC.Server.ServerException e) { Logger.WriteLine("Failed to auto-start servers: " + e, Logger.Severity.Error); }
            }

            // This runs after every TryPatch above, so GameCompatibility.PatchBreakages already
            // holds any patch failures.
            CheckGameVersion();
        }

        /// <summary>
        /// Flags the game version when it differs from the one kRPC was built against, or when the
        /// game's members don't match the types kRPC's RPCs reference.
        /// </summary>
        void CheckGameVersion()
        {
            var running = GameCompatibility.Running;
            var versionMatches = running == GameCompatibility.BuiltFor;
            IList<string> found = new List<string>();
            if (!versionMatches)
            {
                Logger.WriteLine($"Built for KSA {GameCompatibility.BuiltFor}, running on KSA {running}", Logger.Severity.Warning);
                try
                {
                    // Members are only searched when the version differs. Patch failures are
                    // included whatever the version.
                    found = GameCompatibility.FindBreakages();
                    Logger.WriteLine($"{found.Count} RPCs use game members missing from KSA {running}", Logger.Severity.Warning);
                }
                catch (Exception e)
                {
                    Logger.WriteLine("Failed to check the RPCs against the game: " + e, Logger.Severity.Error);
                }
            }
            // Union drops an RPC named by both sources, and the ordinal sort gives a stable order
            // in the popup.
            breakages = found.Union(GameCompatibility.PatchBreakages).OrderBy(x => x, StringComparer.Ordinal).ToList();
            // Ignoring applies to one exact running version, so a later game version warns again.
            showCompatibilityWarning = (!versionMatches || breakages.Count > 0)
                && config.IgnoredGameVersion != running.ToString();
        }

        /// <summary>
        /// Shows the compatibility popup.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowCompatibilityPopup()
        {
            new CompatibilityPopup(typeof(Addon).Assembly.GetName().Version, breakages,
                () =>
                {
                    config.IgnoredGameVersion = GameCompatibility.Running.ToString();
                    config.Save();
                });
        }

        internal Core Core { get { return core; } }
        internal MainWindow MainWindow { get; private set; }
        internal InfoWindow InfoWindow { get; private set; }

        /// <summary>
        /// Invoked before the game renders its GUI each frame.
        /// </summary>
        [StarMapBeforeGui]
        public void OnBeforeGui(double dt)
        {
            // core is null until OnAllModsLoaded has run.
            if (core == null)
                return;
            Drawables.DrawOverlay();
            Windows.Draw();

            var c = config.Configuration;
            // The windows and the compatibility popup are created once, on the first GUI pass.
            if (MainWindow == null)
            {
                InfoWindow = new InfoWindow(core, c.InfoWindowVisible, c.InfoWindowPosition);
                MainWindow = new MainWindow(this, core, config);
                if (showCompatibilityWarning)
                {
                    // ShowCompatibilityPopup is marked NoInlining so that a failure to load its
                    // types is raised by that call, inside this try, rather than when OnBeforeGui
                    // is compiled.
                    try { ShowCompatibilityPopup(); }
                    catch (Exception e) { Logger.WriteLine("Failed to show the game version warning: " + e, Logger.Severity.Error); }
                }
            }

            // Only persist the window layout when a window's visibility changes, or when a drag/resize
            // has finished (the mouse button is no longer held).
            var mouseDown = Brutal.ImGuiApi.ImGui.IsMouseDown(Brutal.ImGuiApi.ImGuiMouseButton.Left);
            // A visibility change is saved at once, even with the mouse held.
            var changed = MainWindow.IsShown != c.MainWindowVisible || InfoWindow.IsShown != c.InfoWindowVisible;
            // A moved or resized window is saved only after the button is released, so a drag
            // writes the file once rather than every frame.
            var moved = !mouseDown && (!MainWindow.Rect.Equals(c.MainWindowPosition) || !InfoWindow.Rect.Equals(c.InfoWindowPosition));
            if (changed || moved)
            {
                c.MainWindowVisible = MainWindow.IsShown;
                c.InfoWindowVisible = InfoWindow.IsShown;
                c.MainWindowPosition = MainWindow.Rect;
                c.InfoWindowPosition = InfoWindow.Rect;
                config.Save();
            }
        }

        /// <summary>
        /// Start the given server, showing any error in the main window.
        /// </summary>
        internal void StartServer(KRPC.Server.Server server)
        {
            try { server.Start(); }
            catch (KRPC.Server.ServerException e)
            {
                Logger.WriteLine("Server exception: " + e.Message, Logger.Severity.Error);
                MainWindow?.Errors.Add(e.Message);
            }
        }

        /// <summary>
        /// Stop the given server, closing a pending connection request that can no longer be allowed.
        /// </summary>
        internal void StopServer(KRPC.Server.Server server)
        {
            server.Stop();
            // The pending prompt is closed only when no server is left running.
            if (!core.AnyRunning)
                CloseConnectionRequest();
        }

        /// <summary>
        /// Start all servers, clearing any errors shown in the main window.
        /// </summary>
        internal void StartAllServers()
        {
            // Errors are cleared first, so the list shows only this attempt's failures.
            MainWindow?.Errors.Clear();
            foreach (var s in core.Servers)
            {
                if (!s.Running)
                    StartServer(s);
            }
        }

        /// <summary>
        /// Stop all running servers.
        /// </summary>
        internal void StopAllServers()
        {
            foreach (var s in core.Servers)
            {
                if (s.Running)
                    StopServer(s);
            }
        }

        /// <summary>
        /// Invoked each frame after the frame has finished.
        /// </summary>
        [StarMapAfterOnFrame]
        public void OnAfterFrame(double currentPlayerTime, double dtPlayer)
        {
            // Update runs at most once per frame. If the solver prefix already ran it, this call
            // is skipped. Otherwise, for example when that patch failed, it runs here.
            if (!updatedThisFrame)
                Update();
            // The flag is reset every frame so the next frame's prefix sets it afresh.
            updatedThisFrame = false;
            if (core != null)
                core.EndFrame();
            AfterFrame.RunAll();
        }

        /// <summary>
        /// Invoked when the mod is unloaded.
        /// </summary>
        [StarMapUnload]
        public void OnUnload()
        {
            // Only patches made under the "kRPC" id are removed.
            harmony.UnpatchAll(harmony.Id);
            if (core != null)
                core.StopAll();
        }

        /// <summary>
        /// Apply a patch, logging a breakage on failure instead of letting the game fail to load.
        /// </summary>
        static void TryPatch(string patch, string loss, Action apply)
        {
            try { apply(); }
            catch (Exception e) { Logger.WriteLine($"Failed to patch {patch}, so {loss}: {e.Message}", Logger.Severity.Error); }
        }

        /// <summary>
        /// Apply a patch of game members the service RPCs use, recording a breakage under the
        /// given service RPCs if it fails.
        /// </summary>
        static void TryPatch(string patch, string[] rpcs, Action apply)
        {
            // The failure is recorded against the listed RPCs, so it appears in the compatibility
            // popup rather than only in the log.
            try { apply(); }
            catch (Exception e) { GameCompatibility.PatchFailed(patch, e.Message, rpcs); }
        }

        /// <summary>
        /// Resolve a method that the game always defines, throwing with readable type and member names.
        /// </summary>
        internal static MethodInfo Required(Type type, string name)
        {
            if (type == null)
                throw new TypeLoadException("Type not found for " + name);
            var method = AccessTools.Method(type, name);
            if (method == null)
                throw new MissingMethodException(type.FullName, name);
            return method;
        }

        static HarmonyMethod Hook(string name)
        {
            // Only static non-public methods are found, so every hook target must be private
            // static.
            return new HarmonyMethod(typeof(Addon).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        }

        /// <summary>
        /// Redirect the part window checks in the tank transfer methods, failing if a method has none.
        /// </summary>
        void PatchTankTransfers()
        {
            var hook = Hook(nameof(TankWindowCheckTranspiler));
            foreach (var name in new[] { nameof(Tank.UpdateTransfers), nameof(Tank.IsTransferBlockedOnPower), nameof(Tank.IsTransferBlockedOnDisabledDonor) })
            {
                // The counter is reset for each method, so a method with no check throws even when
                // an earlier one had some.
                windowChecksReplaced = 0;
                harmony.Patch(Required(typeof(Tank), name), transpiler: hook);
                // Throwing makes TryPatch record a breakage and leaves TankTransfers.Patched
                // false.
                if (windowChecksReplaced == 0)
                    throw new InvalidOperationException("Tank." + name + " has no part window check");
            }
            // Reached only when all three methods were patched.
            TankTransfers.Patched = true;
        }

        /// <summary>
        /// Number of calls of Part.IsPartWindowOpen replaced by the last tank transpilation.
        /// </summary>
        static int windowChecksReplaced;

        /// <summary>
        /// Replaces the part window checks in the tank transfer methods with
        /// TankTransfers.IsPartWindowOpen.
        /// </summary>
        static IEnumerable<CodeInstruction> TankWindowCheckTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var getter = AccessTools.PropertyGetter(typeof(Part), nameof(Part.IsPartWindowOpen));
            var replacement = typeof(TankTransfers).GetMethod(nameof(TankTransfers.IsPartWindowOpen));
            var code = new List<CodeInstruction>(instructions);
            foreach (var instruction in code)
            {
                if (instruction.Calls(getter))
                {
                    // The original opcode may be callvirt. Call is set whatever it was, and the
                    // Part reference already on the stack is left in place for the replacement.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    windowChecksReplaced++;
                }
            }
            return code;
        }

        /// <summary>
        /// Invalidate the cached game state after a save is loaded, so the next request reads the new one.
        /// </summary>
        static void AfterSaveLoaded()
        {
            KRPC.Service.GameState.Changed();
        }

        /// <summary>
        /// Apply the debug drawables just before the game renders.
        /// </summary>
        static void BeforePreRender()
        {
            Drawables.DrawGizmos();
        }

        /// <summary>
        /// Service the network before the vehicle solvers run, so that a change requested this
        /// frame can be applied before the vehicles are solved.
        /// </summary>
        static void BeforeVehicleSolvers()
        {
            // instance is needed because Harmony hooks are static.
            instance.updatedThisFrame = true;
            instance.Update();
        }

        /// <summary>
        /// Advance the servers, unless the simulation is paused and pausing the server with the game is enabled.
        /// </summary>
        void Update()
        {
            if (core == null || !core.AnyRunning)
                return;
            // While paused with this option on, requests are not serviced, so clients wait until
            // the game resumes.
            if (config.Configuration.PauseServerWithGame && Universe.IsPaused())
                return;
            // The scene is recomputed on every update. Flight means a system is loaded.
            KRPC.Service.CallContext.GameScene = Universe.CurrentSystem != null ? KRPC.Service.GameScene.Flight : KRPC.Service.GameScene.Menu;
            try
            {
                ObjectSweep.Update();
                core.Update();
            }
            catch (Exception e) { Logger.WriteLine("Server update failed: " + e, Logger.Severity.Error); }
        }

        /// <summary>
        /// Handle a request from a client to connect, prompting the player if required.
        /// </summary>
        void OnClientRequestingConnection(object sender, KRPC.Server.ClientRequestingConnectionEventArgs e)
        {
            if (config.Configuration.AutoAcceptConnections)
            {
                Logger.WriteLine("Accepting client connection (" + e.Client.Address + ")", Logger.Severity.Debug);
                e.Request.Allow();
            }
            else
            {
                // Only one prompt is shown at a time. A different client that arrives while the
                // player has not yet answered is left pending and not answered now. Once the
                // earlier request is answered, it is dropped so this client can be prompted.
                if (connectionRequest != null && connectionRequest.Client != e.Client)
                {
                    if (connectionRequest.Request.StillPending)
                        return;
                    connectionRequest = null;
                }
                if (connectionRequest == null)
                {
                    Logger.WriteLine("Asking the player to allow or deny a client connection (" + e.Client.Address + ")", Logger.Severity.Information);
                    connectionRequest = e;
                    var request = e.Request;
                    var name = e.Client.Name;
                    // An empty client name is shown as "A client".
                    connectingPrompt = new PromptPopup(
                        (name.Length == 0 ? "A client" : "'" + name + "'") + " is attempting to connect from " + e.Client.Address,
                        new[]
                        {
                            new KeyValuePair<string,Action>("Allow", request.Allow),
                            new KeyValuePair<string,Action>("Allow (don't ask again)",
                                () =>
                                {
                                    // The setting is saved before allowing, so later connections
                                    // are accepted without asking.
                                    config.Configuration.AutoAcceptConnections = true;
                                    config.Save();
                                    request.Allow();
                                }),
                            new KeyValuePair<string,Action>("Deny", request.Deny),
                        });
                }
                else if (!connectionRequest.Request.StillPending)
                {
                    if (connectionRequest.Request.ShouldAllow)
                        e.Request.Allow();
                    else
                        e.Request.Deny();
                    CloseConnectionRequest();
                }
            }
        }

        /// <summary>
        /// Ask the player whether to disconnect the client, and close it if they agree.
        /// </summary>
        internal void ConfirmDisconnect(KRPC.Server.IClient client)
        {
            new PromptPopup("Disconnect the client " + KRPC.Server.ClientLabel.Label(client) + "?", new[]
                {
                    new KeyValuePair<string,Action>("Disconnect", client.Close),
                    new KeyValuePair<string,Action>("Cancel", () => { }),
                });
        }

        /// <summary>
        /// Close the pending client connection request, if any.
        /// </summary>
        void CloseConnectionRequest()
        {
            // Setting Active to false dismisses a prompt that is still showing.
            connectionRequest = null;
            if (connectingPrompt != null)
                connectingPrompt.Active = false;
            connectingPrompt = null;
        }

        /// <summary>
        /// Pause the game, remembering the speed it was running at.
        /// </summary>
        void Pause()
        {
            // The speed is recorded only when not already paused. Otherwise a second Pause would
            // record 0, and Unpause would resume at speed 0.
            if (!Universe.IsPaused())
                unpausedSpeed = Universe.SimulationSpeed;
            Universe.SetSimulationSpeed(0, false);
        }

        /// <summary>
        /// Resume the game at the speed it was running at when it was paused.
        /// </summary>
        void Unpause()
        {
            Universe.SetSimulationSpeed(unpausedSpeed, true);
        }

        /// <summary>
        /// Make the native library of System.IO.Ports loadable on Linux and macOS, from the
        /// runtime directory for the current platform inside the mod directory.
        /// </summary>
        void ResolveSerialPortsNative()
        {
            string extension;
            string os;
            if (OperatingSystem.IsLinux())
            {
                os = "linux";
                extension = ".so";
            }
            else if (OperatingSystem.IsMacOS())
            {
                os = "osx";
                extension = ".dylib";
            }
            else
            {
                return;
            }
            // The runtime identifier is built from the OS and architecture, for example
            // "linux-x64" or "osx-arm64".
            var rid = os + "-" + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            var context = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(System.IO.Ports.SerialPort).Assembly);
            context.ResolvingUnmanagedDll += (assembly, name) =>
            {
                // Returning IntPtr.Zero leaves any other library to the normal lookup.
                if (name != "libSystem.IO.Ports.Native")
                    return IntPtr.Zero;
                // For example modDirectory/runtimes/linux-x64/native/libSystem.IO.Ports.Native.so.
                var path = System.IO.Path.Combine(new[] { modDirectory, "runtimes", rid, "native", name + extension });
                return System.Runtime.InteropServices.NativeLibrary.TryLoad(path, out var library) ? library : IntPtr.Zero;
            };
        }

        /// <summary>
        /// The game's log category that kRPC's log messages are written to.
        /// </summary>
        static readonly LogCategory log = LogCategory.Make("kRPC");

        static void InitLogger()
        {
            Logger.Writer = (message, severity) =>
            {
                switch (severity)
                {
                    case Logger.Severity.Error:
                        log.Error($"{message}"); break;
                    case Logger.Severity.Warning:
                        log.Warning($"{message}"); break;
                    case Logger.Severity.Debug:
                        log.Debug($"{message}"); break;
                    default:
                        log.Info($"{message}");  break;
                }
            };
        }

        /// <summary>
        /// Create a server from its configured section.
        /// gRPC servers are created by the gRPC assembly, all others by their configuration.
        /// </summary>
        internal KRPC.Server.Server CreateServer(Configuration.Server config)
        {
            if (config.Protocol != KRPC.Server.Protocol.gRPC)
                return config.Create();
            return CreateGrpcServer(config);
        }

        /// <summary>
        /// Create a gRPC server, loading the gRPC assembly into its own load context on first use.
        /// </summary>
        KRPC.Server.Server CreateGrpcServer(Configuration.Server config)
        {
            // The load context is created once and reused for every gRPC server.
            if (grpcContext == null)
                grpcContext = new GrpcLoadContext(
                    System.IO.Path.Combine(modDirectory, "grpc"),
                    System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(Addon).Assembly));
            var create = grpcContext.LoadFromAssemblyName(new System.Reflection.AssemblyName("KRPC.KSA.Grpc"))
                .GetType("KRPC.KSA.Grpc.GrpcServer").GetMethod("Create");
            // With no "grpc_address" setting the server binds to loopback only. An unparsable
            // address throws, and that is logged by the caller in OnAllModsLoaded.
            var address = System.Net.IPAddress.Parse(KRPC.Utils.DictionaryExtensions.GetValueOrDefault(config.Settings, "grpc_address", System.Net.IPAddress.Loopback.ToString()));
            // The default port is 50002. Text outside 0 to 65535 or non-numeric text throws here.
            var port = ushort.Parse(KRPC.Utils.DictionaryExtensions.GetValueOrDefault(config.Settings, "grpc_port", "50002"), System.Globalization.CultureInfo.InvariantCulture);
            // With DoNotWrapExceptions the exception from Create reaches the caller unwrapped, not
            // inside a TargetInvocationException.
            return (KRPC.Server.Server)create.Invoke(null, System.Reflection.BindingFlags.DoNotWrapExceptions,
                null, new object[] { config.Id, config.Protocol, config.Name, address, port }, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Load the service assemblies KRPC.KSA.*.dll from the mod directory into the same context as
        /// the mod assembly, resolving their dependencies from the mod directory.
        /// </summary>
        void LoadServiceAssemblies()
        {
            var context = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(Addon).Assembly);
            // This handler runs only after the normal lookup fails. It looks up a dependency by
            // simple name in the mod directory, and null lets the load fail as before.
            context.Resolving += (ctx, name) =>
            {
                var path = System.IO.Path.Combine(modDirectory, name.Name + ".dll");
                return System.IO.File.Exists(path) ? ctx.LoadFromAssemblyPath(path) : null;
            };
            var own = typeof(Addon).Assembly.GetName().Name;
            foreach (var path in System.IO.Directory.GetFiles(modDirectory, "KRPC.KSA.*.dll"))
            {
                var fileName = System.IO.Path.GetFileNameWithoutExtension(path);
                // The mod's own assembly is already loaded, so it is skipped to avoid loading it a
                // second time.
                if (fileName == own)
                    continue;
                var assembly = context.LoadFromAssemblyPath(path);
                Logger.WriteLine("Loaded " + assembly.GetName().Name, Logger.Severity.Information);
            }
        }
    }
}
