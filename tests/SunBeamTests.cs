/*
 * Checks what one physics step does to the bodies inside a sun beam's trigger sphere of radius 20
 * around the ship. The heavy part is heated and pushed along the ray, the light part is destroyed,
 * and a building 5 m above is demolished. With INSTAKILL set, a second step destroys the heavy
 * part too.
 */
using BDArmory.Core;
using BDArmory.Modules;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SunBeamTests
    {
        [Fact]
        public void TheBeamVolumeDamagesHeavyPartsDestroysLightOnesAndDemolishesBuildings()
        {
            Scene.Flight();
            Vessel ship = Program.AddVessel("ship", null, true);
            ship.transform.position = new Vector3(0, 0, 5000);
            Part heavy = Program.AddPart(ship, "heavy", 10, Vector3.zero, 1);
            Part light = Program.AddPart(ship, "light", 0.05f, new Vector3(5, 0, 0), 1);
            var building = new GameObject();
            building.transform.position = new Vector3(0, 5, 5000);
            building.AddComponent<SphereCollider>();
            var demolished = building.AddComponent<DestructibleBuilding>();

            var beam = new GameObject();
            beam.transform.position = ship.transform.position;
            // Unity raises trigger events only when a rigidbody is involved, and making it
            // kinematic keeps the beam from moving.
            beam.AddComponent<Rigidbody>().isKinematic = true;
            var volume = beam.AddComponent<SphereCollider>();
            volume.isTrigger = true;
            volume.radius = 20;
            var sb = beam.AddComponent<SunBeam>();
            sb.dps = 1600;
            sb.Fired = true;
            sb.RayDirection = new Vector3d(1, 0, 0);

            Physics.Simulate(Time.fixedDeltaTime);
            // 1600 × 0.02 × 10 / 723 ≈ 0.4426, twice the heat of a part with mass 5.
            Assert.Equal(1600 * 0.02 * 10 / 723.0, heavy.temperature, 1e-6);
            Assert.True(heavy.force.x > 0);
            Assert.False(light);
            Assert.True(demolished.demolished);

            BDArmorySettings.INSTAKILL = true;
            try
            {
                Physics.Simulate(Time.fixedDeltaTime);
                Assert.False(heavy);
            }
            finally
            {
                // The setting is static, so it is reset for later tests even when the assert
                // fails.
                BDArmorySettings.INSTAKILL = false;
                Object.Destroy(beam);
            }
        }
    }
}
