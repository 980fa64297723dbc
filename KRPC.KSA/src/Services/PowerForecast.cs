using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services;

/// <summary>
/// The results of a power forecast for a particular part.
/// </summary>
[KRPCClass(Service = "KSA")]
public class PowerForecast : Equatable<PowerForecast>, IGameObjectState
{
    /// <summary>
    /// Holds the service Part rather than a result, so every property recomputes the forecast.
    /// </summary>
    readonly global::KRPC.KSA.Services.Part part;

    internal PowerForecast(global::KRPC.KSA.Services.Part part)
    {
        this.part = part;
    }

    /// <summary>
    /// Equality follows the part, so two forecasts for the same part are equal.
    /// </summary>
    public override bool Equals(PowerForecast? other)
        => other != null && part.Equals(other.part);

    /// <inheritdoc />
    public GameObjectState GameObjectState => part.GameObjectState;

    public override int GetHashCode() => part.GetHashCode();

    /// <summary>
    /// Recomputed on every access, so values read from two properties in turn may come from
    /// different moments.
    /// </summary>
    global::KSA.PowerForecast Forecast {
        get {
            var parts = part.InternalVehicle.Parts;
            // Kept before Compute so the vehicle's electrical circuits are built when the forecast
            // uses them.
            parts.ElectricalCircuits.EnsureBuilt(parts);
            return global::KSA.PowerForecast.Compute(parts, part.InternalPart);
        }
    }

    /// <summary>
    /// Returns <c>true</c> if there is a battery in the forecast.
    /// </summary>
    [KRPCProperty]
    public bool HasBattery => Forecast.Drain != PowerDrain.NoBatteries;

    /// <summary>
    /// The present charge of the battery in J.
    /// </summary>
    [KRPCProperty]
    public float Charge {
        get {
            return Forecast.Charge.Value();
        }
    }

    /// <summary>
    /// The draw of the consumers in the forecast in W.
    /// </summary>
    [KRPCProperty]
    public float Draw {
        get {
            return Forecast.Draw.Value();
        }
    }

    /// <summary>
    /// The power output of the generators in (W)
    /// </summary>
    [KRPCProperty]
    public float Supply {
        get {
            return Forecast.Supply.Value();
        }
    }

    /// <summary>
    /// The time left on the battery.
    /// </summary>
    [KRPCProperty]
    public float TimeLeft {
        get {
            global::KSA.PowerForecast forecast = Forecast;
            // Only while draining is a finite time returned. A positive supply never empties the
            // battery, and every other state, including no batteries, gives 0.
            return forecast.Drain switch {
                PowerDrain.Draining => (float)forecast.Remaining.Seconds(),
                PowerDrain.SupplyPositive => float.PositiveInfinity,
                _ => 0f
            };
        }
    }
}
