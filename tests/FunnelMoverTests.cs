/*
 * Runs the funnel module on a spinning pod that also carries a weapon module, and checks frame by
 * frame how its moving base rises, turns, flies toward a target or home, and steps over obstacles.
 * The constructor rebuilds the same scene for each test: a fresh flight scene, one pod, and a
 * moving base that holds a rotating base and an emitter. Frames calls only the funnel's fixed
 * update, so the weapon is driven solely through its Toggle event.
 */
using BDArmory.Modules;
using Example;
using LORVEVEX;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FunnelMoverTests
    {
        readonly ModuleWeapon weapon;
        readonly FunnelMover funnel;
        readonly Transform movingBase = new GameObject("MovingBase").transform;
        readonly Transform rotatingBase = new GameObject("RotatingBase").transform;
        readonly KSPParticleEmitter emitter = new GameObject("EngineEMI").AddComponent<KSPParticleEmitter>();

        public FunnelMoverTests()
        {
            // The body lies below the pod, so gravity points down -y.
            Scene.Flight().position = new Vector3d(0, -700000, 0);
            Part pod = Program.AddPart(Program.AddVessel("ship", null, true), "pod", 0.8f, Vector3.zero, 0);
            // A yaw spin of 2 about y. The first test expects the rotating base to be turned by -2
            // degrees about y after one frame.
            pod.rb.angularVelocity = new Vector3(0, 2, 0);
            weapon = pod.gameObject.AddComponent<ModuleWeapon>();
            funnel = pod.gameObject.AddComponent<FunnelMover>();
            // With worldPositionStays false the local positions stay at zero, so the base starts
            // on the pod and the rotating base and emitter start on the base.
            movingBase.SetParent(pod.transform, false);
            rotatingBase.SetParent(movingBase, false);
            emitter.transform.SetParent(movingBase, false);
            weapon.OnStart(StartState.Flying);
            funnel.OnStart(StartState.Flying);
        }

        void Frames(int count)
        {
            for (int i = 0; i < count; i++) funnel.OnFixedUpdate();
        }

        [Fact]
        public void ThePodRisesWhileTheWeaponIsOnAndSettlesBackWhenItIsOff()
        {
            weapon.Events["Toggle"].Invoke();
            Frames(1);
            // The base rises 0.2 per frame. After this frame and 300 more it would be at 0.2 × 301
            // = 60.2 without a ceiling, yet it sits at 50, so it stops there.
            Assert.Equal(0.2, movingBase.localPosition.y, 1e-5);
            Assert.True(emitter.emit);
            Assert.Equal(Quaternion.Euler(0, -2, 0), rotatingBase.localRotation);
            Frames(300);
            Assert.Equal(50, movingBase.localPosition.y, 1e-3);

            weapon.Events["Toggle"].Invoke();
            Frames(1);
            // Switching off starts the descent at the same 0.2 per frame, from 50 to 49.8. The
            // emitter and the rotation go back at once.
            Assert.Equal(49.8, movingBase.localPosition.y, 1e-3);
            Assert.False(emitter.emit);
            Assert.Equal(Quaternion.identity, rotatingBase.localRotation);
            Frames(300);
            Assert.Equal(Vector3.zero, movingBase.localPosition);
        }

        [Fact]
        public void InActiveModeTheBaseFliesTowardTheVesselsTarget()
        {
            Vessel enemy = Program.AddVessel("enemy", null, true);
            enemy.transform.position = new Vector3(1000, 0, 0);
            funnel.vessel.targetObject = enemy;
            funnel.Events["ActiveMode"].Invoke();
            weapon.Events["Toggle"].Invoke();
            Frames(2);
            // From the pod's origin the base moved 20 along x toward the target at x = 1000 in two
            // frames, and it did not rise even though the weapon is on.
            Assert.Equal(0, Vector3.Distance(new Vector3(20, 0, 0), movingBase.position), 1e-3);
        }

        [Fact]
        public void ModeEventsAndTheActionSwitchModeShowTheOtherEventAndResetTheStoredBase()
        {
            movingBase.position = new Vector3(3, 4, 5);
            funnel.Events["ActiveMode"].Invoke();
            Assert.True(funnel.IsActiveMode);
            Assert.Equal((false, true), (funnel.Events["ActiveMode"].guiActive, funnel.Events["PassiveMode"].guiActive));
            // Entering active mode records where the base is at that moment.
            Assert.Equal(movingBase.position, funnel.PreviousFunnelPosition);

            // Each call to the action flips the mode.
            funnel.Actions["ActionActivate"].Invoke(new KSPActionParam());
            Assert.False(funnel.IsActiveMode);
            Assert.Equal((true, false), (funnel.Events["ActiveMode"].guiActive, funnel.Events["PassiveMode"].guiActive));
            funnel.Actions["ActionActivate"].Invoke(new KSPActionParam());
            Assert.True(funnel.IsActiveMode);
        }

        [Fact]
        public void AFarBaseFliesHomeAtBaseSpeedAndRisesAwayFromGravityAtAnObstacle()
        {
            var home = new Vector3(0, 50, 0);
            movingBase.position = home + new Vector3(100, 0, 0);
            funnel.Events["PassiveMode"].Invoke();
            Frames(1);
            // Starting 100 from home, one frame brings it to 90, a step of 10 straight toward
            // home.
            Assert.Equal(90, Vector3.Distance(movingBase.position, home), 1e-3);

            // Something in the way that is not a part: the base steps up instead.
            var rock = new GameObject();
            rock.transform.position = movingBase.position - new Vector3(5, 0, 0);
            // A sphere of radius 1, 5 ahead on the path, lies within that step of 10.
            rock.AddComponent<SphereCollider>().radius = 1;
            Vector3 before = movingBase.position;
            Frames(1);
            // Removed before asserting, so even a failing assert does not leave it in the scene.
            UnityEngine.Object.Destroy(rock);
            // The whole step of 10 goes into +y, away from gravity pointing down -y, and none of
            // it goes toward home.
            Assert.Equal(0, Vector3.Distance(before + new Vector3(0, 10, 0), movingBase.position), 0.01);
        }
    }
}
