/*
 * Trigger component that FireLaser places on each collider object under a beam's effect model.
 * While a collider stays inside it, the touched part is pushed along the beam and damaged or
 * destroyed, and a building found above the collider is demolished.
 */
using System;
using BDArmory.Core.Extension;
using UnityEngine;

namespace BDArmory.Modules
{
    public class SunBeam : MonoBehaviour
    {
        /// <summary>
        /// Damage per second, copied from the strike's sourceDps by FireLaser on each step it
        /// fires.
        /// </summary>
        public float dps;

        public bool Fired;
        public bool Debris;

        public Vector3d RayDirection;
        private void FixedUpdate()
        {

        }

        /// <summary>
        /// The part damage works like FireLaser's raycast hit, but the explode threshold is 0.1
        /// instead of 1 and no layer test is made.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (other.attachedRigidbody)
            {


                KerbalEVA kerbal = other.gameObject.GetComponentUpwards<KerbalEVA>();
                Part partUpwards = kerbal ? kerbal.part : other.gameObject.GetComponentInParent<Part>();

                if (partUpwards && partUpwards.vessel)//if hit is already associated with a vessel, damage directly
                {
                    if (partUpwards.physicalSignificance == Part.PhysicalSignificance.FULL_PHYSICS && partUpwards.rb != null)
                    {
                        partUpwards.AddForce(dps / 1600 * 8e-2 * RayDirection * Mathf.Min(1, partUpwards.mass / 723));
                    }
                    if (partUpwards.mass <= 0.1)
                    {
                        partUpwards.explode();
                        partUpwards.Die();
                    }
                    else
                    {
                        partUpwards.AddDamage(dps * TimeWarp.fixedDeltaTime * Mathf.Min(1, partUpwards.mass / 723));
                    }
                    if (BDArmory.Core.BDArmorySettings.INSTAKILL) partUpwards.Destroy();
                }

            }
            // The empty catch discards any exception from the building lookup or Demolish; the
            // part damage above has already run by then.
            try
            {
                DestructibleBuilding target = other.gameObject.GetComponentUpwards<DestructibleBuilding>();

                target.Demolish();
            }
            catch (Exception)
            { }
        }
    }
}
