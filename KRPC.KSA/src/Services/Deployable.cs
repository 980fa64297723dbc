/*
 * Exposes a part's keyframe-animated deployable module to clients. State is looked up each time in
 * the vehicle's per-module state table and mapped to the service's enum. Deploy and Retract both
 * go through Move. Move sets the module's animation time goal, applies the same goal to mirrored
 * parts through a non-public game method found by reflection, and waits until the state reports
 * motion or completion.
 */
using KSA;
using System;
using System.Reflection;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.KSA.Services
{
    [KRPCClass(Service = "KSA")]
    public class Deployable : Equatable<Deployable>, IGameObjectState
    {
        readonly KeyframeAnimationModule module;

        internal Deployable(Part part, KeyframeAnimationModule module)
        {
            Part = part;
            this.module = module;
        }

        public override bool Equals (Deployable other)
        {
            return !ReferenceEquals (other, null) && ReferenceEquals (module, other.module);
        }

        public GameObjectState GameObjectState {
                    get { return Part.GameObjectState; }
                }

        public override int GetHashCode ()
        {
            return module.GetHashCode ();
        }

        /// <summary>
        /// The part the module belongs to.
        /// </summary>
        [KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// The deployment state.
        /// </summary>
        [KRPCProperty]
        public DeployableState State {
            get {
                // Fails when the vehicle's part states hold no table for this module type;
                // otherwise the entry for this module is read.
                if (!ModuleStateful<KeyframeAnimationModule, KeyframeAnimationModule.State, EmptyStruct, EmptyStruct>
                  .TryGetFrom (Part.InternalVehicle.Parts.States, out var states))
                    throw new InvalidOperationException ("The vehicle has no deployable parts");
                return states.GetState (module).DeploymentState.Map<DeployableState> ();
            }
        }

        /// <summary>
        /// Resolved once by reflection; it is invoked with the time goal and the target deployment
        /// state.
        /// </summary>
        private static readonly MethodInfo applyToMirroredParts =
          typeof (KeyframeAnimationModule).GetMethod ("ApplyToMirroredParts",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Animates the part to its deployed state.
        /// </summary>
        [KRPCMethod]
        public void Deploy ()
        {
            // Deploying aims the animation at its full duration so it runs to the end, while
            // Retract aims at zero.
            Move (module.Shared.Duration, KeyframeAnimationModule.DeploymentState.Deployed,
              DeployableState.Deploying, DeployableState.Deployed);
        }

        /// <summary>
        /// Animates the part to its retracted state.
        /// </summary>
        [KRPCMethod]
        public void Retract ()
        {
            Move (0f, KeyframeAnimationModule.DeploymentState.Retracted,
              DeployableState.Retracting, DeployableState.Retracted);
        }

        private void Move (float timeGoal, KeyframeAnimationModule.DeploymentState mirrorState,
          DeployableState moving, DeployableState done)
        {
            if (State == DeployableState.Broken)
                throw new InvalidOperationException ("The part is broken");
            module.TimeGoal = timeGoal;
            applyToMirroredParts.Invoke (module, new object[] { timeGoal, mirrorState });
            // Either state is accepted, so the call returns once motion has begun and does not
            // wait for the animation to finish; the 10 is passed to Waits.Until unchanged.
            Waits.Until (() => State == moving || State == done, 10);
        }
    }
}
