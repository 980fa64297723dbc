using System;
using System.Collections.Generic;
using System.Linq;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;
using Brutal.Numerics;

namespace KRPC.KSA.Services;

/// <summary>
/// A physical part belonging to a <seealso cref="Vehicle"/>
/// </summary>
[KRPCClass(Service = "KSA")]
public class Part : Equatable<Part>, IGameObjectState
{
    /// <summary>
    /// Only the constructor assigns this. Equality and hashing use its reference identity, so two
    /// wrappers around the same game part compare equal.
    /// </summary>
    readonly global::KSA.Part part;

    internal Part(global::KSA.Part part)
    {
        // Rejecting null here lets Equals, GetHashCode and InternalPart use part without further
        // checks.
        this.part = part ?? throw new ArgumentNullException(nameof(part));
    }

    /// <inheritdoc />
    public override bool Equals(Part? other)
        => other != null && ReferenceEquals(part, other.part);

    /// <inheritdoc />
    public GameObjectState GameObjectState => StateOf(part);

    /// <inheritdoc />
    public override int GetHashCode() => part.GetHashCode();

    /// <summary>
    /// The underlying part
    /// </summary>
    public global::KSA.Part InternalPart =>
        part.Tree?.OwningVehicle is { } internalVehicle && Vehicles.Exists(internalVehicle)
            ? part
            : throw new global::KRPC.Service.KRPC.ObjectDestroyedException("The part no longer exists");

    /// <summary>
    /// The game object state of a part.
    /// </summary>
    internal static GameObjectState StateOf(global::KSA.Part part) => Vehicles.StateOf(part.Tree?.OwningVehicle);

    /// <summary>
    /// The underlying vehicle that contains this part
    /// </summary>
    internal global::KSA.Vehicle InternalVehicle => InternalPart.Tree.OwningVehicle;

    /// <summary>
    /// The name of the part e.g. "15_002_part_sensor_DGI_v2"
    /// </summary>
    /// <remarks>
    /// This is the unique part ID, not to be confused with the <see cref="Title" />. For example "14_001_part_dev_cm0", whereas the title is "Gateway Module".
    /// </remarks>
    [KRPCProperty]
    public string Name => InternalPart.Template.Id;

    /// <summary>
    /// The title of the part e.g. "Probe Core DGI v2"
    /// </summary>
    /// <remarks>
    /// This is the title of the part, not to be confused with the <seealso cref="Name" />. For example the title is "Gateway Module", whereas the part ID is "14_001_part_dev_cm0".
    /// </remarks>
    [KRPCProperty]
    public string Title => InternalPart.DisplayName;

    /// <summary>
    /// The vehicle that this part belongs to.
    /// </summary>
    [KRPCProperty]
    public Vehicle Vehicle => new(InternalVehicle);

    /// <summary>
    /// The parent part, or <c>null</c> if this part is not attached to a parent.
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public Part? Parent => InternalPart.TreeParent is { } part ? new Part(part) : null;

    /// <summary>
    /// Child parts.
    /// </summary>
    [KRPCProperty]
    public IList<Part> Children => InternalPart.TreeChildren.Select(child => new Part(child)).ToList();

    /// <summary>
    /// Staging sequence in which this part is activated, or <c>-1</c> if the part cannot be activated.
    /// </summary>
    [KRPCProperty]
    public int Sequence => InternalPart.PrimarySequenceModule?.Sequence ?? -1;

    /// <summary>
    /// Dry mass: total mass of the part and subtree, excluding resources.
    /// </summary>
    [KRPCProperty]
    public float DryMass
    {
        get
        {
            // The sum is kept in double and narrowed to float only once, at the return. With no
            // InertMass modules it stays 0.
            double accumulatedInertMassKg = 0.0;
            // Modules come from the whole subtree, so a part's dry mass includes that of every
            // part below it.
            var inertMasses = InternalPart.SubtreeModules.Get<global::KSA.InertMass>();
            foreach (var inertMass in inertMasses)
                accumulatedInertMassKg += (
                    inertMass.MassPropertiesAsmb.Props.Mass
                );
            return (float)accumulatedInertMassKg;
        }
    }

    /// <summary>
    /// Total mass of the part and subtree, including resources.
    /// </summary>
    [KRPCProperty]
    public float Mass => DryMass + Resources.Sum(resource => resource.Amount);

    /// <summary>
    /// The resources stored in this part.
    /// </summary>
    [KRPCProperty]
    public IList<Resource> Resources => Resource.Of(InternalVehicle, InternalPart);

    /// <summary>
    /// The surface density (g/cm²) of the part's radiation shield module, if present and applicable.
    /// </summary>
    [KRPCProperty]
    public float ShieldArealDensity => (float)RadiationShield.ComputeArealDensity(InternalPart);

    /// <summary>
    /// The mass (g) of the part's radiation shield module, if present and applicable.
    /// </summary>
    [KRPCProperty]
    public float ShieldMass => RadiationShield.ComputeMass(InternalPart);

    /// <summary>
    /// How much "cover" the tank is providing from radiation.
    /// </summary>
    /// <remarks>
    /// A 0 means full cover, where 1 means no cover.
    /// </remarks>
    [KRPCProperty]
    public float TankCover
    {
        get
        {
            RadiationShield.GetTransmission(InternalPart, out double transmission);
            return (float)transmission;
        }
    }

    /// <summary>
    /// Estimated radiation dose rate at this part, in sieverts per second (Sv/s).
    /// </summary>
    [KRPCProperty]
    public float DoseRate
    {
        get
        {
            // Read once so the existence check in InternalVehicle is not repeated for each use
            // below.
            var vehicle = InternalVehicle;
            var transmission = RadiationShield.GetTransmission(InternalPart);
            // The same ecliptic position feeds both dose computations, so they are evaluated at
            // one point.
            double3 posEcl = vehicle.GetPositionEcl();
            var doseRates = Radiation.ComputeDoseRates(
                vehicle.Parent,
                vehicle.GetPositionCci(),
                posEcl,
                double.NaN
            );
            // Reuses the static doseTerms buffer rather than allocating a list on each read.
            var particleDose = ParticleEvents.ComputeDoseRate(
                posEcl, vehicle.Parent,
                doseRates.StarExposure,
                Universe.GetElapsedSeconds(),
                doseTerms
            );

            // transmission is passed by ref, so the next line uses whatever Through leaves in it.
            // Keep these two steps in this order.
            var shieldedDose = doseRates.Through(ref transmission);

            // The particle-event rate is scaled by the star component of the transmission only.
            var starDose = particleDose * transmission.Star;
            return (float)(shieldedDose + starDose).Value();
        }
    }

    /// <summary>
    /// Work buffer passed to <see cref="global::KSA.ParticleEvents.ComputeDoseRate"/>.
    /// </summary>
    static readonly List<DoseTerm> doseTerms = [];

    /// <summary>
    /// The highlight color of the part.
    /// </summary>
    [KRPCProperty]
    public HighlightColor Highlight
    {
        get => InternalPart.HighlightedForPicking.Map<HighlightColor>();
        set
        {
            // Rejects integers that name no HighlightColor member before the numeric cast below
            // could pass them on as a tint.
            if (!Enum.IsDefined(value))
                throw new ArgumentException("Unknown highlight color");
            // Converted by number, so each HighlightColor member must have the same value as its
            // HighlightTint counterpart.
            InternalPart.HighlightedForPicking = (HighlightTint)(byte)value;
        }
    }


    /// <summary>
    /// Position of the part in the given reference frame, as a tuple containing the x, y, and z components of the vector in meters.
    /// </summary>
    [KRPCMethod]
    public Tuple<double, double, double> Position(ReferenceFrame referenceFrame)
        => referenceFrame.PositionFromEcl(PositionEcl).ToTuple();

    /// <summary>
    /// Velocity of the part in the given reference frame, as a tuple containing the x, y, and z components of the vector in meters per second.
    /// </summary>
    [KRPCMethod]
    public Tuple<double, double, double> Velocity(ReferenceFrame referenceFrame)
    {
        // Rigid-body velocity: the vehicle's velocity plus ω × r, where r is the part's offset
        // from the vehicle position. For example, ω = (0, 0, 1) rad/s and r = (2, 0, 0) m add (0,
        // 2, 0) m/s.
        var vehicle = InternalVehicle;
        // Computed once and used both as the point for the frame conversion and for the lever arm.
        var positionEcl = PositionEcl;
        return referenceFrame.VelocityFromEcl(positionEcl, vehicle.GetVelocityEcl()
            + double3.Cross(
                vehicle.AngularVelocityEcl(),
                positionEcl - vehicle.GetPositionEcl()
            )
        ).ToTuple();
    }

    /// <summary>
    /// The ECL position of the part at the centre of mass (x, y, z).
    /// </summary>
    double3 PositionEcl
    {
        get
        {
            // InternalPart throws unless the part's tree has an owning vehicle that still exists,
            // so Tree is not null-checked below.
            var part = InternalPart;
            var vehicle = part.Tree.OwningVehicle;

            // Center of mass of vehicle
            var com = vehicle.TotalMassPropsAsmb.Offset;

            // The position of the part relative to the vehicle’s center of mass,
            // still in vehicle‑local coordinates.
            double3 posRel = part.PositionVehicleAsmb -
                            new double3(com.X, com.Y, com.Z);

            // Transform to global ECL coordinates
            return vehicle.GetPositionEcl()
                + posRel.Transform(vehicle.GetBodyFixed2Ecl());
        }
    }

    /// <summary>
    /// Rotation of the part. as a tuple containing the x, y, z, and w components of the quaternion.
    /// </summary>
    [KRPCMethod]
    public Tuple<double, double, double, double> Rotation(ReferenceFrame referenceFrame)
    {
        var part = InternalPart;
        // Combines the part's rotation within the vehicle assembly with the vehicle's
        // body-fixed-to-ECL rotation, giving the part's orientation in ECL.
        var rotation = doubleQuat.Concatenate(
            part.Asmb2VehicleAsmb,
            part.Tree.OwningVehicle.GetBodyFixed2Ecl()
        );
        return referenceFrame.RotationFromEcl(rotation).ToTuple();
    }




    /// <summary>
    /// The engine module.
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public Engine? Engine
    {
        get
        {
            // Only the first engine controller in the subtree is exposed. When there is none, the
            // result is null.
            var engines = InternalPart.SubtreeModules.Get<EngineController>();
            return engines.Length == 0 ? null : new Engine(this, engines[0]);
        }
    }

    /// <summary>
    /// The seats within this part
    /// </summary>
    [KRPCProperty]
    public IList<Seat> Seats =>
        InternalPart.SubtreeModules.Get<IVASeat>()
            .ToArray()
            .Select(module => new Seat(this, module))
            .ToList();

    /// <summary>
    /// The kittens that are occupying this part.
    /// </summary>
    [KRPCProperty]
    public IList<Kitten> Crew => Seats
        .Select(seat => seat.Kitten)
        .Where(kitten => kitten != null)
        .ToList()!;

    /// <summary>
    /// The gimbals within this part
    /// </summary>
    [KRPCProperty]
    public IList<Gimbal> Gimbals =>
        InternalPart.SubtreeModules.Get<global::KSA.Gimbal>()
            .ToArray()
            .Select(gimbal => new Gimbal(this, gimbal))
            .ToList();

    /// <summary>
    /// The tanks within this part
    /// </summary>
    [KRPCProperty]
    public IList<Tank> Tanks =>
        InternalPart.SubtreeModules.Get<global::KSA.Tank>()
            .ToArray()
            .Select(tank => new Tank(this, tank))
            .ToList();

    /// <summary>
    /// Habitat (life-support) modules on this part
    /// </summary>
    [KRPCProperty]
    public IList<Habitat> Habitats =>
        InternalPart.SubtreeModules.Get<global::KSA.Habitat>()
            .ToArray()
            .Select(module => new Habitat(this, module))
            .ToList();

    /// <summary>
    /// The batteries in this part
    /// </summary>
    [KRPCProperty]
    public IList<Battery> Batteries =>
        InternalPart.SubtreeModules.Get<global::KSA.Battery>()
            .ToArray()
            .Select(module => new Battery(this, module))
            .ToList();

    /// <summary>
    /// Information about available electrical power for this part, if it has a battery.
    /// </summary>
    [KRPCProperty]
    public PowerForecast PowerForecast => new(this);

    /// <summary>
    /// The avionics on this part
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public Avionics? Avionics =>
        InternalPart.SubtreeModules.Get<global::KSA.Avionics>() is { IsEmpty: false } avionics
            ? new Avionics(this, avionics[0])
            : null;

    /// <summary>
    /// The solar panels in this part
    /// </summary>
    [KRPCProperty]
    public IList<SolarPanel> SolarPanels =>
        InternalPart.SubtreeModules.Get<global::KSA.SolarPanel>()
            .ToArray()
            .Select(module => new SolarPanel(this, module))
            .ToList();

    /// <summary>
    /// The electric generators in this part
    /// </summary>
    [KRPCProperty]
    public IList<Generator> Generators =>
        InternalPart.SubtreeModules.Get<global::KSA.Generator>()
            .ToArray()
            .Select(module => new Generator(this, module))
            .ToList();

    /// <summary>
    /// The electric consumers in this part
    /// </summary>
    [KRPCProperty]
    public IList<PowerConsumer> PowerConsumers =>
        InternalPart.SubtreeModules.Get<global::KSA.PowerConsumer>()
            .ToArray()
            .Select(module => new PowerConsumer(this, module))
            .ToList();

    /// <summary>
    /// The lights in this part
    /// </summary>
    [KRPCProperty]
    public IList<Light> Lights =>
        InternalPart.SubtreeModules.Get<global::KSA.LightModule>()
            .ToArray()
            .Select(module => new Light(this, module))
            .ToList();

    /// <summary>
    /// The deployable components in this part
    /// </summary>
    [KRPCProperty]
    public IList<Deployable> Deployables =>
        InternalPart.SubtreeModules.Get<KeyframeAnimationModule>()
            .ToArray()
            .Where(module => module.ShowDeployRetract)
            .Select(module => new Deployable(this, module))
            .ToList();




    /// <summary>
    /// The magnetic scoops in this part
    /// </summary>
    [KRPCProperty]
    public IList<MagneticScoop> MagneticScoops =>
        InternalPart.SubtreeModules.Get<global::KSA.MagneticScoop>()
            .ToArray()
            .Select(scoop => new MagneticScoop(this, scoop))
            .ToList();

    /// <summary>
    /// The RCS (reaction control system) in this part
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public RCS? RCS =>
        InternalPart.SubtreeModules.Get<global::KSA.ThrusterController>() is { Length: > 0} modules
            ? new RCS(this, modules[0])
            : null;

    /// <summary>
    /// The decoupler module for the part, if the part is a decoupler. Returns <c>null</c> if the part is not a decoupler.
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public Decoupler? Decoupler =>
        InternalPart.SubtreeModules.Get<global::KSA.Decoupler>() is { Length: > 0} modules
            ? new Decoupler(this, modules[0])
            : null;

    /// <summary>
    /// The parachute module for the part, if the part is a parachute. Returns <c>null</c> if the part is not a parachute.
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public Parachute? Parachute =>
        InternalPart.SubtreeModules.Get<global::KSA.Parachute>() is { Length: > 0} modules
            ? new Parachute(this, modules[0])
            : null;

    /// <summary>
    /// The docking port module for the part, if the part is a docking port. Returns <c>null</c> if the part is not a docking port.
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public DockingPort? DockingPort =>
        InternalPart.SubtreeModules.Get<global::KSA.DockingPort>() is { Length: > 0 } modules
            ? new DockingPort(this, modules[0])
            : null;
}
