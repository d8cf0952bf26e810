/*
 * A part module that flies the part's "MovingBase" transform through world space on each physics
 * tick, driven by the state of the part's ModuleWeapon. While that weapon is powering up or
 * enabled, the base chases the vessel's target in active mode, or its own vessel in passive mode.
 * Once it is back near home, it glides out to MovingRange along the part's up axis. In any other
 * weapon state the target is forced to the module's own vessel, so the base flies home and then
 * retracts to its local origin. PreviousFunnelPosition is saved after each move and restored
 * before the next, which keeps the base where it was in the world rather than riding along with
 * the part. The "EngineEMI" particle emitters are switched on in every weapon state except
 * Disabled.
 */
using BDArmory.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LORVEVEX
{
    public class FunnelMover : PartModule
    {

        /// <summary>
        /// Persisted, so OnStart can call ActiveMode again after a load and restore the matching
        /// event buttons and label.
        /// </summary>
        [KSPField(isPersistant =true)]
        public bool IsActiveMode = false;

        /// <summary>
        /// The most the base travels per second in MoveFunnel; at 500 with a 0.02 s physics step,
        /// that is 10 units per tick.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float BaseSpeed = 500;
        /// <summary>
        /// The distance along the part's up axis at which the base rests when idle; IsReturned
        /// measures from that point.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Moving Range"), UI_FloatRange(minValue = 10, maxValue = 200, stepIncrement = 10, scene = UI_Scene.All)]
        public float MovingRange = 50;
        /// <summary>
        /// How far from the target, in MoveFunnel, the base aims to hold.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Encounter Distance"), UI_FloatRange(minValue = 100, maxValue = 2000, stepIncrement = 100, scene = UI_Scene.All)]
        public float EncounterRange = 500;

        [KSPField(guiName ="Funnel Mode",guiActive =true)]
        string Mode = "PassiveMode";

        [KSPAction("Toggle Funnel Mode", KSPActionGroup.None)]
        void ActionActivate(KSPActionParam param)
        {
            if (IsActiveMode == true)
            {
                PassiveMode();
                return;
            }
            else
            {
                ActiveMode();
                return;
            }
        }

        [KSPEvent(guiActive = true, name = "ActiveMode", guiName = "Active Mode", active = true, guiActiveEditor = false)]
        public void ActiveMode()
        {
            IsActiveMode = true;

            // Only the event for the opposite mode stays visible, so the right-click menu works as
            // a toggle.
            Events["ActiveMode"].guiActive = false;
            Events["PassiveMode"].guiActive = true;
            Mode = "ActiveMode";

            // Saving the current position here makes the next MoveFunnel start from where the base
            // now is.
            UpdatePreviousFunnelPosition();
        }

        [KSPEvent(guiActive = false, name = "PassiveMode", guiName = "Passive Mode", active = true, guiActiveEditor = false)]
        public void PassiveMode()
        {
            IsActiveMode = false;

            Events["ActiveMode"].guiActive = true;
            Events["PassiveMode"].guiActive = false;
            Mode = "PassiveMode";

            UpdatePreviousFunnelPosition();
        }

        public Vector3 VesselDeltaPosition;
        public Vector3 PredictVesselPosition;
        public Vector3 PreviousFunnelPosition;

        public override void OnStart(StartState state)
        {
            // Looked up once; every per-tick method relies on these transforms, the weapon and the
            // emitter list.
            BaseTransform = part.FindModelTransform("MovingBase");
            RBaseTransform = part.FindModelTransform("RotatingBase");
            FunnelGun = part.FindModuleImplementing<ModuleWeapon>();

            EngineEMITransforms = part.FindModelTransforms("EngineEMI");
            foreach (Transform emiTransform in EngineEMITransforms)
            {
                var emitter = emiTransform.gameObject.GetComponent<KSPParticleEmitter>();
                EngineEmitters.Add(emitter);
                // Emitters start off; PEControl sets them again on every tick.
                emitter.emit = false;
            }

            UpdatePreviousFunnelPosition();
            if (IsActiveMode) ActiveMode();
        }

        List<KSPParticleEmitter> EngineEmitters = new List<KSPParticleEmitter>();

        public override void OnFixedUpdate()
        {
            if (FunnelGun.weaponState == ModuleWeapon.WeaponStates.PoweringUp || FunnelGun.weaponState == ModuleWeapon.WeaponStates.Enabled) //Funnel루틴
            {
                UpdateTargetVesselPosition();
                if (IsReturned())
                {
                    MoveToIdlePosition(); //에디터모드처럼 이동
                }
                else
                {
                    MoveFunnel(); //이동루틴
                }
                PEControl();
            }
            else
            {
                // With the target set to its own vessel, MoveFunnel heads home and IsReturned can
                // become true.
                targetVessel = this.vessel;
                if (IsReturned() == true) //깔끔하게 복귀.
                {
                    Retract(); //원상태로 복귀.
                }
                else
                {
                    MoveFunnel(); //일단 리턴먼저.
                }
                PEControl();
            }
        }

        public Transform[] EngineEMITransforms;
        public ModuleWeapon FunnelGun;
        Vessel targetVessel;

        public Transform BaseTransform;
        public Transform RBaseTransform;

        public void UpdateTargetVesselPosition()
        {
            // Without a target, or in passive mode, the module falls back to its own vessel.
            targetVessel = vessel.targetObject?.GetVessel();
            if (!targetVessel || IsActiveMode == false)
            {
                targetVessel = this.vessel;
            }
            if (PredictVesselPosition != null) //예측모듈
            {
                VesselDeltaPosition = targetVessel.transform.position - PredictVesselPosition; //다음 틱 예상 상대거리를 계산
            }
            else
            {
                VesselDeltaPosition = Vector3.zero; // 초기화, 0으로.
            }
            // A target at 100 m/s with a 0.02 s step is predicted 2 units ahead of its current
            // position.
            PredictVesselPosition = targetVessel.transform.position + targetVessel.GetSrfVelocity() * Time.fixedDeltaTime; //조준하려는 위치 예측, 내 물체랑 상대거리. 
        }

        public void MoveToIdlePosition()
        {
            if (MovingRange !=  BaseTransform.localPosition.y)
            {
                // Zeroing local x and z keeps the base sliding only along local y. Below the range
                // it rises by at most 10 units per second: from y 0 with range 50 and a 0.02 s
                // step, it moves to 0.2. Above the range, Min picks the negative gap, so y 60
                // snaps straight to 50.
                BaseTransform.localPosition = new Vector3(0, BaseTransform.localPosition.y, 0); //lock culcuration
                BaseTransform.localPosition += Vector3.up * Mathf.Min((MovingRange - BaseTransform.localPosition.y), (10*Time.fixedDeltaTime));
            }
            RBaseTransform.localEulerAngles = -part.Rigidbody.angularVelocity; //각속도 다운

            UpdatePreviousFunnelPosition();
        }

        public void Retract()
        {
            if (BaseTransform.localPosition.y > 0)
            {
                BaseTransform.localPosition = new Vector3(0, BaseTransform.localPosition.y, 0); //lock culcuration
                // Max limits the descent to 10 units per second: y 0.1 with a 0.02 s step gives
                // Max(-0.1, -0.2) = -0.1, which lands exactly on 0.
                BaseTransform.localPosition += Vector3.up * Mathf.Max((0 - BaseTransform.localPosition.y), (-10 * Time.fixedDeltaTime));
            }
            else
            {
                BaseTransform.localPosition = Vector3.zero; 
            }
            RBaseTransform.localEulerAngles = Vector3.zero;
        }

        public void PEControl()
        {
            // Emitters stay on in every other state, including while the base is flying home.
            if (FunnelGun.weaponState == ModuleWeapon.WeaponStates.Disabled) //이미턴 on/off
            {
                foreach (KSPParticleEmitter emitter in EngineEmitters)
                {
                    emitter.emit = false;
                }
            }
            else
            {
                foreach (KSPParticleEmitter emitter in EngineEmitters)
                {
                    emitter.emit = true;
                }
            }
        }

        public bool IsReturned()
        {
            // Home is MovingRange up the part's axis, and the threshold adds one tick of travel to
            // that range. With range 50, speed 500 and a 0.02 s step the threshold is 60, so a
            // base still at the part's origin, 50 away, already counts as returned.
            if ((targetVessel == this.vessel)  && (Vector3.Distance(BaseTransform.position, part.transform.position + part.transform.up * MovingRange) < BaseSpeed * Time.fixedDeltaTime + MovingRange)) //if returned
            { return true; }
            else { return false; }
        }

        public void MoveFunnel()
        {
            // Puts the base back at last tick's world position, undoing the move it made as a
            // child of the moving part.
            BaseTransform.position = PreviousFunnelPosition; //잘못된 지시 대비.

            // The aim point is the target's next-tick position, offset by EncounterRange along the
            // normalized result of InverseTransformDirection applied to the part's offset from its
            // vessel's origin.
            Vector3 targetpos =  targetVessel.transform.position + targetVessel.srf_velocity * Time.fixedDeltaTime + vessel.transform.InverseTransformDirection(part.transform.position - vessel.transform.position).normalized * EncounterRange; //근접하려는 위치 추가. 
            if(targetVessel == this.vessel)
            {
                // On its own vessel, the aim point is the home point plus the vessel's own motion
                // over this tick.
                targetpos = part.transform.position + part.transform.up * MovingRange + vessel.srf_velocity * Time.fixedDeltaTime;
            }
            // A target within one tick's travel is reached directly; a farther one is approached
            // by a capped step.
            if ((targetpos - BaseTransform.position).magnitude > BaseSpeed * Time.fixedDeltaTime) //정배속으로 못따라 갈 경우.
            {
                Vector3 direct = Vector3.Normalize(targetpos - BaseTransform.position);
                // The step is BaseSpeed times the time step toward the target plus the target's
                // own drift: 10 units at 500 and 0.02 s, plus that drift.
                targetpos = BaseTransform.position + direct * BaseSpeed * Time.fixedDeltaTime + targetVessel.srf_velocity * Time.fixedDeltaTime; //최대속력으로 움직이기. 타겟배속 합치기.
                Ray ray = new Ray(BaseTransform.position, (targetpos - BaseTransform.position));
                RaycastHit hit;
                // The step is raycast against the given layer mask. A hit that yields no Part, or
                // a part of another vessel, replaces the step with one tick's travel opposite
                // local gravity; a hit on the module's own vessel keeps the step.
                if (Physics.Raycast(ray,out hit, (targetpos - BaseTransform.position).magnitude, 557057)) //벌리 지오데식 궤도가 위로 생긴 경우. 대응코드.
                {
                    Part target = null;
                    try
                    {
                        target = Part.FromGO(hit.rigidbody.gameObject); // rigidbody method comes from collider class - bypass using try

                    }
                    catch (System.NullReferenceException) { }
                    if (target == null)
                    {
                        targetpos = (BaseTransform.position - FlightGlobals.getGeeForceAtPosition(BaseTransform.position).normalized * BaseSpeed * Time.fixedDeltaTime); //지오데식가속이 발생한 경우는 그 방향으로 이동. 보이지 않는 파츠가 없음.
                    }
                    else if (target.vessel != this.vessel) // 자기 자신 제외.
                    {
                        targetpos = (BaseTransform.position - FlightGlobals.getGeeForceAtPosition(BaseTransform.position).normalized * BaseSpeed * Time.fixedDeltaTime); //지오데식가속이 발생한 경우는 그 방향으로 이동. 보이지 않는 파츠가 없음.
                    }
                }
            }
            BaseTransform.position = targetpos;

            // Stored so the next tick can restore this exact world position.
            UpdatePreviousFunnelPosition();
        }

        public void UpdatePreviousFunnelPosition()
        {
            PreviousFunnelPosition = BaseTransform.position; //이전 위치 저장해두기.
        }
    }

}
