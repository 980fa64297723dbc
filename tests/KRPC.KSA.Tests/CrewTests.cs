using System;
using System.Linq;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// Short forms of the KSA service's calls for these tests: the result of a call read as an
    /// object id, a list of ids, a number, a flag or a text.
    /// </summary>
    static class Rpc
    {
        public static ByteString O (ulong id) => Value.Object (id);
        public static ByteString I (int value) => Encode.SInt32 (value);
        public static ByteString S (string value) => Encode.String (value);
        public static ulong Obj (Session s, string procedure, params ByteString[] arguments) => Id (s.Call ("KSA", procedure, arguments));

        /// <summary>
        /// An object id, or 0 for null (sent as no bytes).
        /// </summary>
        public static ulong Id (ByteString value) => value.IsEmpty ? 0 : Value.ToObject (value);
        public static ulong[] Objs (Session s, string procedure, params ByteString[] arguments) =>
            Value.ToList (s.Call ("KSA", procedure, arguments)).Select (Id).ToArray ();
        public static float Float (Session s, string procedure, params ByteString[] arguments) => Wire.ToFloat (s.Call ("KSA", procedure, arguments));
        public static double Double (Session s, string procedure, params ByteString[] arguments) => Wire.ToDouble (s.Call ("KSA", procedure, arguments));
        public static bool Bool (Session s, string procedure, params ByteString[] arguments) => Wire.ToBool (s.Call ("KSA", procedure, arguments));
        public static int Int (Session s, string procedure, params ByteString[] arguments) => Encode.ToSInt32 (s.Call ("KSA", procedure, arguments));
        public static string Str (Session s, string procedure, params ByteString[] arguments) => Encode.ToString (s.Call ("KSA", procedure, arguments));
        /// <summary>
        /// The roster's kittens, in the order the dictionary lists them; each key is the kitten's name.
        /// </summary>
        public static ulong[] Roster (Session s)
        {
            var entries = Schema.KRPC.Dictionary.Parser.ParseFrom (s.Call ("KSA", "get_Kittens")).Entries;
            var kittens = entries.Select (x => Id (x.Value)).ToArray ();
            Assert.Equal (entries.Select (x => Encode.ToString (x.Key)), Names (s, kittens));
            return kittens;
        }

        /// <summary>
        /// The body of the name, from the dictionary of bodies.
        /// </summary>
        public static ulong Body (Session s, string name) =>
            Schema.KRPC.Dictionary.Parser.ParseFrom (s.Call ("KSA", "get_Bodies")).Entries.Where (x => Encode.ToString (x.Key) == name).Select (x => Id (x.Value)).Single ();

        /// <summary>
        /// The port of the session's server, for another client.
        /// </summary>
        public static int Port (Session s) => ((System.Net.IPEndPoint)((System.Net.Sockets.NetworkStream)s.Client.Stream).Socket.RemoteEndPoint).Port;

        public static string[] Names (Session s, ulong[] kittens) => kittens.Select (k => Str (s, "Kitten_get_Name", O (k))).ToArray ();
    }

    /// <summary>
    /// The vehicle's power and avionics, its habitats and life support, missions, the kitten
    /// roster, seating and EVA (jobs J27–J33).
    /// </summary>
    public class CrewTests
    {
        /// <summary>
        /// Switching the pod's consumer off stops its draw: its status and the vehicle's net power
        /// follow, and the part's forecast agrees with the vehicle's totals, its batteries lasting
        /// for as long as the net draw allows.
        /// </summary>
        [Fact]
        public void PowerConsumerSwitchesOffAndTheBudgetFollows ()
        {
            using var s = new Session ();
            s.Game.Command ("speed 0");
            var v = Rpc.Obj (s, "get_ActiveVehicle");
            var consumer = Rpc.Objs (s, "Vehicle_get_PowerConsumers", Rpc.O (v)).Single ();
            Assert.True (Rpc.Bool (s, "PowerConsumer_get_HasPowerSwitch", Rpc.O (consumer)));
            Assert.Equal (1, Rpc.Int (s, "PowerConsumer_get_Mode", Rpc.O (consumer)));
            Assert.True (Rpc.Bool (s, "PowerConsumer_get_Active", Rpc.O (consumer)));
            var on = Rpc.Float (s, "Vehicle_get_NetPower", Rpc.O (v));
            var forecast = Rpc.O (Rpc.Obj (s, "Part_get_PowerForecast", Rpc.O (Rpc.Obj (s, "PowerConsumer_get_Part", Rpc.O (consumer)))));
            var draw = Rpc.Float (s, "PowerForecast_get_Draw", forecast) - Rpc.Float (s, "PowerForecast_get_Supply", forecast);
            var left = Rpc.Float (s, "PowerForecast_get_TimeLeft", forecast);
            // The panel is stowed and the engine off, so the battery drains.
            Assert.False (Rpc.Bool (s, "SolarPanel_get_Active", Rpc.O (Rpc.Objs (s, "Vehicle_get_SolarPanels", Rpc.O (v)).Single ())));
            var generator = Rpc.O (Rpc.Objs (s, "Vehicle_get_Generators", Rpc.O (v)).Single ());
            Assert.False (Rpc.Bool (s, "Generator_get_Active", generator));
            Assert.Equal (Rpc.Objs (s, "Vehicle_get_Engines", Rpc.O (v)).Single (), Rpc.Obj (s, "Generator_get_Engine", generator));
            Assert.Equal (40, draw);
            Assert.Equal (Rpc.Float (s, "PowerForecast_get_Charge", forecast) / draw, left, 0);
            s.Call ("KSA", "PowerConsumer_set_Mode", Rpc.O (consumer), Rpc.I (0));
            Assert.Equal (0, Rpc.Int (s, "PowerConsumer_get_Mode", Rpc.O (consumer)));
            Assert.Equal (0, Rpc.Int (s, "PowerConsumer_get_Status", Rpc.O (consumer)));
            Assert.False (Rpc.Bool (s, "PowerConsumer_get_Active", Rpc.O (consumer)));
            s.Call ("KSA", "PowerConsumer_set_StandbyInStorms", Rpc.O (consumer), Wire.Bool (true));
            Assert.True (Rpc.Bool (s, "PowerConsumer_get_StandbyInStorms", Rpc.O (consumer)));
            var off = Rpc.Float (s, "Vehicle_get_NetPower", Rpc.O (v));
            Assert.Equal (40, off - on, 3);
            Assert.True (Rpc.Bool (s, "PowerForecast_get_HasBattery", forecast));
            Assert.Equal (0, Rpc.Float (s, "PowerForecast_get_Draw", forecast));
            Assert.Equal (float.PositiveInfinity, Rpc.Float (s, "PowerForecast_get_TimeLeft", forecast));
            Assert.Equal (off, Rpc.Float (s, "PowerForecast_get_Supply", forecast), 3);
            Assert.Equal (Rpc.Float (s, "Vehicle_get_StoredEnergy", Rpc.O (v)), Rpc.Float (s, "PowerForecast_get_Charge", forecast));
            var battery = Rpc.Objs (s, "Vehicle_get_Batteries", Rpc.O (v)).Single ();
            Assert.Equal (Rpc.Float (s, "Battery_get_EnergyCapacity", Rpc.O (battery)), Rpc.Float (s, "Vehicle_get_EnergyCapacity", Rpc.O (v)));
            var avionics = Rpc.Objs (s, "Vehicle_get_Avionics", Rpc.O (v)).Single ();
            Assert.Equal (0, Rpc.Int (s, "Avionics_get_Health", Rpc.O (avionics)));
            Assert.True (Rpc.Float (s, "Avionics_get_Dose", Rpc.O (avionics)) < Rpc.Float (s, "Avionics_get_Tolerance", Rpc.O (avionics)));
            Assert.False (Rpc.Bool (s, "Avionics_get_Rebooting", Rpc.O (avionics)));
            // A mode that the game does not have is refused.
            Assert.Equal ("ArgumentException", s.Fail ("KSA", "PowerConsumer_set_Mode", Rpc.O (consumer), Rpc.I (7)).Exception);
        }

        /// <summary>
        /// The pod is the vehicle's one habitat zone: its habitats, seats and crew, and its volumes
        /// as the sum of its habitats'. Transfers between a habitat and itself, or of negative
        /// amounts, are refused.
        /// </summary>
        [Fact]
        public void HabitatZoneHoldsTheCrewAndRefusesBadTransfers ()
        {
            using var s = new Session ();
            var v = Rpc.Obj (s, "get_ActiveVehicle");
            var zone = Rpc.Objs (s, "Vehicle_get_HabitatZones", Rpc.O (v)).Single ();
            var habitat = Rpc.Objs (s, "Vehicle_get_Habitats", Rpc.O (v)).Single ();
            Assert.Equal (new [] { habitat }, Rpc.Objs (s, "HabitatZone_get_Habitats", Rpc.O (zone)));
            Assert.Equal (zone, Rpc.Obj (s, "Habitat_get_Zone", Rpc.O (habitat)));
            Assert.Equal (v, Rpc.Obj (s, "HabitatZone_get_Vehicle", Rpc.O (zone)));
            Assert.Equal (3, Rpc.Objs (s, "HabitatZone_get_Seats", Rpc.O (zone)).Length);
            Assert.Equal (new [] { "Mittens", "Whiskers" }, Rpc.Names (s, Rpc.Objs (s, "HabitatZone_get_Crew", Rpc.O (zone))));
            Assert.Empty (Rpc.Objs (s, "HabitatZone_get_LinkedZones", Rpc.O (zone)));
            Assert.Equal (Rpc.Float (s, "Habitat_get_HabitableVolume", Rpc.O (habitat)), Rpc.Float (s, "HabitatZone_get_HabitableVolume", Rpc.O (zone)));
            Assert.Equal (Rpc.Float (s, "Habitat_get_StorageVolume", Rpc.O (habitat)), Rpc.Float (s, "HabitatZone_get_StorageVolume", Rpc.O (zone)));
            var meals = Rpc.Int (s, "Habitat_get_Meals", Rpc.O (habitat));
            Assert.InRange (meals, 1, Rpc.Int (s, "Habitat_get_MealCapacity", Rpc.O (habitat)));
            Assert.InRange (Rpc.Int (s, "Habitat_get_Canisters", Rpc.O (habitat)), 1, Rpc.Int (s, "Habitat_get_CanisterCapacity", Rpc.O (habitat)));
            Assert.Equal ("ArgumentException", s.Fail ("KSA", "Habitat_Transfer", Rpc.O (habitat), Rpc.O (habitat), Rpc.I (1), Rpc.I (0)).Exception);
            Assert.Equal ("ArgumentException", s.Fail ("KSA", "Habitat_Transfer", Rpc.O (habitat), Rpc.O (habitat), Rpc.I (-1), Rpc.I (0)).Exception);
            Assert.Equal ("ArgumentException", s.Fail ("KSA", "HabitatZone_HatchesTo", Rpc.O (zone), Rpc.O (zone)).Exception);
            Assert.Equal (meals, Rpc.Int (s, "Habitat_get_Meals", Rpc.O (habitat)));
        }

        /// <summary>
        /// The vehicle's life support counts its crew; its time is that of the limiting supply; the
        /// crew's events come in order, the next one first (the limiting supply running low),
        /// each counting down to its time.
        /// </summary>
        [Fact]
        public void LifeSupportForecastsAndCrewEventsAgree ()
        {
            using var s = new Session ();
            s.Game.Command ("speed 0");
            var v = Rpc.Obj (s, "get_ActiveVehicle");
            var support = Rpc.Obj (s, "Vehicle_get_LifeSupport", Rpc.O (v));
            Assert.Equal (2, Rpc.Int (s, "LifeSupport_get_Kittens", Rpc.O (support)));
            Assert.True (Rpc.Float (s, "LifeSupport_get_AirMass", Rpc.O (support)) > 0);
            var times = new [] { "AirTime", "ScrubberTime", "WaterTime", "FoodTime" }
                .Select (x => Rpc.Float (s, "LifeSupport_get_" + x, Rpc.O (support))).ToArray ();
            var limiting = Rpc.Int (s, "LifeSupport_get_LimitingSupply", Rpc.O (support));
            Assert.Equal (times.Min (), times [limiting]);
            Assert.Equal (times.Min (), Rpc.Float (s, "LifeSupport_get_Time", Rpc.O (support)));
            var zone = Rpc.Objs (s, "Vehicle_get_HabitatZones", Rpc.O (v)).Single ();
            var zoneSupport = Rpc.Obj (s, "HabitatZone_get_LifeSupport", Rpc.O (zone));
            Assert.Equal (times.Min (), Rpc.Float (s, "LifeSupport_get_Time", Rpc.O (zoneSupport)));
            var events = Rpc.Objs (s, "Vehicle_get_CrewEvents", Rpc.O (v));
            Assert.NotEmpty (events);
            Assert.Equal (events [0], Rpc.Obj (s, "Vehicle_get_NextCrewEvent", Rpc.O (v)));
            var uts = events.Select (e => Rpc.Double (s, "CrewEvent_get_UT", Rpc.O (e))).ToArray ();
            Assert.Equal (uts.OrderBy (x => x), uts);
            var now = Rpc.Double (s, "get_UT");
            Assert.Equal (uts [0] - now, Rpc.Float (s, "CrewEvent_get_TimeTo", Rpc.O (events [0])), 2);
            // With every supply ample, the first event is the limiting supply running low.
            Assert.Equal (0, Rpc.Int (s, "LifeSupport_get_Level", Rpc.O (support)));
            Assert.Equal (0, Rpc.Int (s, "CrewEvent_get_Stage", Rpc.O (events [0])));
            Assert.Equal (limiting, Rpc.Int (s, "CrewEvent_get_Hazard", Rpc.O (events [0])));
            Assert.Subset (new [] { "Mittens", "Whiskers" }.ToHashSet (),
                Rpc.Names (s, events.Select (e => Rpc.Obj (s, "CrewEvent_get_Kitten", Rpc.O (e))).ToArray ()).ToHashSet ());
            // A seated kitten has no suit of its own.
            var mittens = Rpc.Objs (s, "Vehicle_get_Crew", Rpc.O (v)) [0];
            Assert.Equal (0ul, Rpc.Obj (s, "Kitten_get_LifeSupport", Rpc.O (mittens)));
        }

        /// <summary>
        /// The vehicle of a new game has a mission: its legs add up to its total, its supplies end
        /// with the time left of it, and every kitten of the zone is planned on each leg.
        /// </summary>
        [Fact]
        public void VehicleMissionAgreesWithItsSupplies ()
        {
            using var s = new Session ();
            var v = Rpc.Obj (s, "get_ActiveVehicle");
            var m = Rpc.O (Rpc.Obj (s, "Vehicle_get_Mission", Rpc.O (v)));
            Assert.True (Rpc.Bool (s, "Mission_get_Feasible", m));
            Assert.Equal (Rpc.Float (s, "Mission_get_Stay", m), Rpc.Float (s, "Mission_get_StayTime", m));
            Assert.Equal (Rpc.Float (s, "Mission_get_TotalTime", m), Rpc.Float (s, "Mission_get_OutTime", m) + Rpc.Float (s, "Mission_get_StayTime", m)
                + Rpc.Float (s, "Mission_get_ReturnWait", m) + Rpc.Float (s, "Mission_get_BackTime", m), 0);
            var zone = Rpc.Objs (s, "Vehicle_get_HabitatZones", Rpc.O (v)).Single ();
            var supplies = Rpc.O (Rpc.Obj (s, "HabitatZone_get_MissionSupplies", Rpc.O (zone)));
            Assert.Equal (Rpc.Float (s, "Mission_get_TimeLeft", m), Rpc.Float (s, "MissionSupplies_get_End", supplies), 0);
            // The air lasts as the zone's forecast says, less as time passes.
            var air = Rpc.Float (s, "MissionSupplies_TimeLeft", supplies, Rpc.I (0));
            Assert.Equal (Rpc.Float (s, "LifeSupport_get_AirTime", Rpc.O (Rpc.Obj (s, "HabitatZone_get_LifeSupport", Rpc.O (zone)))), air, 0);
            s.Run (30);
            Assert.True (Rpc.Float (s, "MissionSupplies_TimeLeft", supplies, Rpc.I (0)) < air);
            for (int leg = 0; leg < 3; leg++)
                Assert.Equal (2, Rpc.Int (s, "HabitatZone_PlannedKittens", Rpc.O (zone), Rpc.I (leg)));
            // With one kitten out on EVA the air lasts longer, and a new query says so.
            s.Call ("KSA", "Kitten_GoOnEva", Rpc.O (Rpc.Objs (s, "Vehicle_get_Crew", Rpc.O (v)) [0]));
            Assert.Equal (Rpc.Float (s, "LifeSupport_get_AirTime", Rpc.O (Rpc.Obj (s, "HabitatZone_get_LifeSupport", Rpc.O (zone)))),
                Rpc.Float (s, "MissionSupplies_TimeLeft", supplies, Rpc.I (0)), 0);
        }

        /// <summary>
        /// The roster lists the four kittens in order; the crew count one mission whose time runs
        /// with the game, the reserve none; all are healthy and unharmed.
        /// </summary>
        [Fact]
        public void RosterShowsEachKittensRecord ()
        {
            using var s = new Session ();
            var kittens = Rpc.Roster (s);
            Assert.Equal (new [] { "Mittens", "Whiskers", "Socks", "Tigger" }, Rpc.Names (s, kittens));
            for (int i = 0; i < kittens.Length; i++) {
                var k = Rpc.O (kittens [i]);
                Assert.Equal (i, Rpc.Int (s, "Kitten_get_RosterIndex", k));
                Assert.False (Rpc.Bool (s, "Kitten_get_Retired", k));
                Assert.False (Rpc.Bool (s, "Kitten_get_KilledInAction", k));
                Assert.Equal (i < 2 ? 1 : 0, Rpc.Int (s, "Kitten_get_MissionCount", k));
                Assert.Equal (0, Rpc.Int (s, "Kitten_get_WorstCondition", k));
                Assert.Equal (0, Rpc.Int (s, "Kitten_Condition", k, Rpc.I (0)));
                Assert.False (Rpc.Bool (s, "Kitten_get_Incapacitated", k));
                Assert.False (Rpc.Bool (s, "Kitten_get_RadiationSickness", k));
            }
            var before = Rpc.Float (s, "Kitten_get_MissionTime", Rpc.O (kittens [0]));
            s.Run (10);
            Assert.True (Rpc.Float (s, "Kitten_get_MissionTime", Rpc.O (kittens [0])) > before);
            Assert.Equal (0, Rpc.Float (s, "Kitten_get_MissionTime", Rpc.O (kittens [2])));
        }

        /// <summary>
        /// A reserve kitten takes the free seat; a crew kitten moves to a seat that is emptied for
        /// it; the seats, the crew and each kitten's seat and vehicle follow; a kitten aboard one
        /// vehicle is refused a seat in another.
        /// </summary>
        [Fact]
        public void SeatsTakeAndMoveKittens ()
        {
            using var s = new Session ();
            var v = Rpc.Obj (s, "get_ActiveVehicle");
            var seats = Rpc.Objs (s, "Vehicle_get_Seats", Rpc.O (v));
            Assert.Equal (3, seats.Length);
            Assert.Equal (3, Rpc.Int (s, "Vehicle_get_CrewCapacity", Rpc.O (v)));
            Assert.Equal (0ul, Rpc.Obj (s, "Seat_get_Kitten", Rpc.O (seats [2])));
            var kittens = Rpc.Roster (s);
            s.Call ("KSA", "Seat_set_Kitten", Rpc.O (seats [2]), Rpc.O (kittens [2]));
            Assert.Equal (new [] { "Mittens", "Whiskers", "Socks" }, Rpc.Names (s, Rpc.Objs (s, "Vehicle_get_Crew", Rpc.O (v))));
            Assert.Equal (seats [2], Rpc.Obj (s, "Kitten_get_Seat", Rpc.O (kittens [2])));
            Assert.Equal (v, Rpc.Obj (s, "Kitten_get_Vehicle", Rpc.O (kittens [2])));
            s.Call ("KSA", "Seat_set_Kitten", Rpc.O (seats [2]), Rpc.O (kittens [0]));
            Assert.Equal (0ul, Rpc.Obj (s, "Seat_get_Kitten", Rpc.O (seats [0])));
            Assert.Equal (seats [2], Rpc.Obj (s, "Kitten_get_Seat", Rpc.O (kittens [0])));
            Assert.Equal (0ul, Rpc.Obj (s, "Kitten_get_Seat", Rpc.O (kittens [2])));
            Assert.Equal (0ul, Rpc.Obj (s, "Kitten_get_Vehicle", Rpc.O (kittens [2])));
            // A kitten aboard one vehicle is not taken into another's seat.
            var copy = Rpc.Obj (s, "Debug_static_DuplicateVehicle", Rpc.O (v), Rpc.S ("Kitty II"));
            var other = Rpc.Objs (s, "Vehicle_get_Seats", Rpc.O (copy)) [0];
            Assert.Equal ("InvalidOperationException", s.Fail ("KSA", "Seat_set_Kitten", Rpc.O (other), Rpc.O (kittens [0])).Exception);
            Assert.Equal (seats [2], Rpc.Obj (s, "Kitten_get_Seat", Rpc.O (kittens [0])));
        }

        /// <summary>
        /// A crew kitten goes out on EVA in a suit without food, so it starts to go without; it
        /// takes a meal from the pod into the suit, stows it again; taken control of, it has the
        /// camera; it boards back; a kitten on EVA cannot be seated, and one in a seat has no locomotion.
        /// </summary>
        [Fact]
        public void KittenGoesOnEvaCarriesSuppliesAndBoards ()
        {
            using var s = new Session ();
            var v = Rpc.Obj (s, "get_ActiveVehicle");
            var mittens = Rpc.O (Rpc.Objs (s, "Vehicle_get_Crew", Rpc.O (v)) [0]);
            var seat = Rpc.Obj (s, "Kitten_get_Seat", mittens);
            Assert.Equal ("InvalidOperationException", s.Fail ("KSA", "Kitten_get_LocomotionMode", mittens).Exception);
            Assert.True (Rpc.Bool (s, "Kitten_get_CanGoOnEva", mittens));
            s.Call ("KSA", "Kitten_GoOnEva", mittens);
            Assert.True (Rpc.Bool (s, "Kitten_get_OnEva", mittens));
            Assert.Equal (0ul, Rpc.Obj (s, "Kitten_get_Seat", mittens));
            // The suit holds air but no food: the kitten starts to go without it.
            var suit = Rpc.O (Rpc.Obj (s, "Kitten_get_LifeSupport", mittens));
            Assert.Equal (1, Rpc.Int (s, "LifeSupport_get_Kittens", suit));
            Assert.InRange (Rpc.Float (s, "LifeSupport_get_AirTime", suit), 1, float.MaxValue);
            Assert.Equal (0, Rpc.Float (s, "LifeSupport_get_FoodTime", suit));
            s.Run (2);
            Assert.True (Rpc.Float (s, "Kitten_TimeWithout", mittens, Rpc.I (3)) > 0);
            Assert.InRange (Rpc.Float (s, "Kitten_TimeToNextCondition", mittens, Rpc.I (3)), 1, float.MaxValue);
            Assert.Equal (0, Rpc.Int (s, "Kitten_Condition", mittens, Rpc.I (3)));
            Rpc.Int (s, "Kitten_get_LocomotionMode", mittens);
            var frame = Rpc.Obj (s, "Vehicle_get_ReferenceFrame", Rpc.O (v));
            var offset = Value.ToVector (s.Call ("KSA", "Kitten_Position", mittens, Rpc.O (frame)));
            // Within the reach of the hatch.
            Assert.InRange (Math.Sqrt (offset.Sum (x => x * x)), 0, 50);
            Assert.Equal ("InvalidOperationException", s.Fail ("KSA", "Seat_set_Kitten", Rpc.O (seat), mittens).Exception);
            var habitat = Rpc.O (Rpc.Objs (s, "Vehicle_get_Habitats", Rpc.O (v)).Single ());
            var meals = Rpc.Int (s, "Habitat_get_Meals", habitat);
            // Paused, so that no meal is eaten while it is carried.
            s.Game.Command ("speed 0");
            Assert.True (Rpc.Bool (s, "Kitten_CanCarry", mittens, habitat));
            Assert.Equal (0, Rpc.Int (s, "Kitten_get_CarriedMeals", mittens));
            s.Call ("KSA", "Kitten_Take", mittens, habitat, Rpc.I (1), Rpc.I (0));
            Assert.Equal (1, Rpc.Int (s, "Kitten_get_CarriedMeals", mittens));
            Assert.Equal (meals - 1, Rpc.Int (s, "Habitat_get_Meals", habitat));
            Assert.True (Rpc.Float (s, "LifeSupport_get_FoodTime", suit) > 0);
            s.Call ("KSA", "Kitten_Stow", mittens, habitat, Rpc.I (1), Rpc.I (0));
            Assert.Equal (0, Rpc.Int (s, "Kitten_get_CarriedMeals", mittens));
            Assert.Equal (meals, Rpc.Int (s, "Habitat_get_Meals", habitat));
            // Taking control of the kitten brings the camera with it.
            Assert.Equal ("InvalidOperationException", s.Fail ("KSA", "set_ActiveKitten", Rpc.O (Rpc.Roster (s) [2])).Exception);
            s.Call ("KSA", "set_ActiveKitten", mittens);
            Assert.Equal (Rpc.Id (mittens), Rpc.Obj (s, "get_ActiveKitten"));
            Assert.Equal (0ul, Rpc.Obj (s, "get_ActiveVehicle"));
            var camera = Rpc.O (Rpc.Obj (s, "get_Camera"));
            Assert.Equal (Rpc.Id (mittens), Rpc.Obj (s, "Camera_get_FocusedKitten", camera));
            Assert.Equal (0ul, Rpc.Obj (s, "Camera_get_FocusedVehicle", camera));
            Assert.True (Rpc.Bool (s, "Kitten_get_CanBoard", mittens));
            Assert.Equal (v, Rpc.Id (s.Call ("KSA", "Kitten_Board", mittens)));
            Assert.False (Rpc.Bool (s, "Kitten_get_OnEva", mittens));
            Assert.Equal (v, Rpc.Obj (s, "Kitten_get_Vehicle", mittens));
        }
    }
}
