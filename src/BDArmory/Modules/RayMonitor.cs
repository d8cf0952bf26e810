/*
 * Persists a list of timed beam strikes with the save game and replays each one every physics step
 * until its end time. Each RayLog entry stores a source orbit, a target (an orbit or a surface
 * point) and strike and end times. SaveRayLogNode adds or updates entries, and OnSave and OnLoad
 * move them through the SolarRay_List config node. FixedUpdate keeps two GameObject lists
 * index-aligned with the log, one for the in-scene beam and one for the map view marker. It draws
 * the map marker for every entry, calls FireLaser once the strike time is reached and a vessel is
 * near the target, and removes entries whose end time has passed. OnLoad must run before
 * SaveRayLogNode or FixedUpdate, since it creates the lists they use.
 */
using System;
using System.Collections.Generic;
using BDArmory.Core.Extension;

using UnityEngine;

namespace BDArmory.Modules
{
    /// <summary>
    /// Registered as a scenario in every game, so the log is loaded and saved with the persistence
    /// file in the flight, tracking station, space center and editor scenes; FixedUpdate and Update
    /// only do work when the lists hold entries.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.SPACECENTER, GameScenes.EDITOR)]
    public class RayMonitor : ScenarioModule
    {


        /// <summary>
        /// Holds the SolarRay_List child of the scenario node, set by OnLoad when present and by
        /// OnSave on each save; the individual strike entries are nested under it as further nodes
        /// with the same name.
        /// </summary>
        public ConfigNode RayListNode { get; private set;}

        /// <summary>
        /// GameDatabase model path instantiated under a beam object when it has no particle emitter
        /// yet; RayMapModelPath plays the same part for the map marker.
        /// </summary>
        public string SunbeamFXPath = "KFC/FX/SunBeamFX";
        public string RayMapModelPath = "KFC/FX/RayMapModel";


        /// <summary>
        /// Static handle set by the constructor and again by OnLoad, so other code can reach the
        /// running scenario to call SaveRayLogNode.
        /// </summary>
        public static RayMonitor Instance { get; private set; }

        public RayMonitor()
        {
            Instance = this;
        }

        /// <summary>
        /// Strike entries in insertion order; RayObject and MapObject hold one GameObject per entry
        /// at the same index, and FixedUpdate pads or trims them to keep the three counts equal.
        /// </summary>
        private List<RayLog> RayLog;
        private List<GameObject> RayObject;
        private List<GameObject> MapObject;

        /// <summary>
        /// Speed in metres per second that turns a time difference into the distance covered by the
        /// map marker's front and length; 1 s before the strike the front sits 3e8 m short of the
        /// target.
        /// </summary>
        public float lightspeed = 3e8f;





        /// <summary>
        /// Reads the entries nested under RayListNode, which OnLoad must set first.
        /// </summary>
        private List<RayLog> LoadRayLog()
        {
            Debug.Log("<color=green>[RayMonitor] </color>Loading SolarRay Nodes");
            ConfigNode[] nodes = RayListNode.GetNodes("SolarRay_List");
            Debug.Log("<color=green>[RayMonitor] </color>StatNodeCount:  " + nodes.Length);

            return ImportRayNodeList(nodes);

        }
        /// <summary>
        /// Converts each config node into a RayLog in order; an empty array yields an empty list.
        /// </summary>
        public static List<RayLog> ImportRayNodeList(ConfigNode[] nodes)
        {
            List<RayLog> logs = new List<RayLog>();
            int count = nodes.Length;
            for (int i = 0; i < count; i++)
            {
                logs.Add(ResourceUtilities.LoadNodeProperties<RayLog>(nodes[i]));
            }
            return logs;
        }


        #region saveload

        /// <summary>
        /// Restores the log from the saved SolarRay_List node, or starts an empty log when the node
        /// is absent. The two object lists always start empty, and FixedUpdate fills them to match
        /// the log on its next step.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            Instance = this;

            base.OnLoad(node);
            Debug.Log("<color=green>[RayMonitor] </color>:On Load");
            if (node.HasNode("SolarRay_List"))
            {
                RayListNode = node.GetNode("SolarRay_List");

                RayLog = LoadRayLog();
                Debug.Log("<color=green>[RayMonitor] </color>:Get the old rayLog includes:" + RayLog.Count);
            }
            else
            {
                Debug.Log("<color=green>[RayMonitor] </color>:Fail getting RayLog create new one");
                RayLog = new List<RayLog>();
            }
            RayObject=new List<GameObject>();
            MapObject=new List<GameObject>();
        }

        /// <summary>
        /// Writes every entry as its own SolarRay_List node under a SolarRay_List child of the save
        /// node, reusing that child if it already exists, so LoadRayLog finds entries one level
        /// down. Values are written under the same names as the RayLog properties. RayLog is null
        /// only before OnLoad has run, and then only the empty container is written.
        /// </summary>
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            Debug.Log("<color=green>[RayMonitor] </color>:On Save");
            if (node.HasNode("SolarRay_List"))
            {
                RayListNode = node.GetNode("SolarRay_List");
            }
            else
            {
                RayListNode = node.AddNode("SolarRay_List");
            }
            if (RayLog != null)
            {
                Debug.Log("<color=green>[RayMonitor] </color>:Wirte RayLog" + RayLog.Count);
                int count = RayLog.Count;
                for (int i = 0; i < count; i++)
                {
                    var log = RayLog[i];
                    ConfigNode logNode = new ConfigNode("SolarRay_List");
                    logNode.AddValue("strikeTime", log.strikeTime);
                    logNode.AddValue("endTime", log.endTime);
                    logNode.AddValue("Landed", log.Landed);
                    logNode.AddValue("targetOrbitInclination", log.targetOrbitInclination);
                    logNode.AddValue("targetOrbitEccentricity", log.targetOrbitEccentricity);
                    logNode.AddValue("targetOrbitSemiMajorAxis", log.targetOrbitSemiMajorAxis);
                    logNode.AddValue("targetOrbitLAN", log.targetOrbitLAN);
                    logNode.AddValue("targetOrbitArgumentOfPeriapsis", log.targetOrbitArgumentOfPeriapsis);
                    logNode.AddValue("targetOrbitMeanAnomalyAtEpoch", log.targetOrbitMeanAnomalyAtEpoch);
                    logNode.AddValue("targetOrbitEpoch", log.targetOrbitEpoch);
                    logNode.AddValue("targetOrbitBodyname", log.targetOrbitBodyname);
                    logNode.AddValue("sourceOrbitInclination", log.sourceOrbitInclination);
                    logNode.AddValue("sourceOrbitEccentricity", log.sourceOrbitEccentricity);
                    logNode.AddValue("sourceOrbitSemiMajorAxis", log.sourceOrbitSemiMajorAxis);
                    logNode.AddValue("sourceOrbitLAN", log.sourceOrbitLAN);
                    logNode.AddValue("sourceOrbitArgumentOfPeriapsis", log.sourceOrbitArgumentOfPeriapsis);
                    logNode.AddValue("sourceOrbitMeanAnomalyAtEpoch", log.sourceOrbitMeanAnomalyAtEpoch);
                    logNode.AddValue("sourceOrbitEpoch", log.sourceOrbitEpoch);
                    logNode.AddValue("sourceOrbitBodyname", log.sourceOrbitBodyname);
                    logNode.AddValue("sourceDps", log.sourceDps);

                    RayListNode.AddNode(logNode);
                }
                Debug.Log("<color=green>[RayMonitor] </color> Save StatNodeCount:  " + RayListNode.GetNodes("SolarRay_List").Length);
            }
         }
        #endregion

        /// <summary>
        /// Adds or updates an entry keyed by strike time. An entry whose strikeTime equals the
        /// given one is overwritten field by field; otherwise a new entry is appended together with
        /// a fresh beam and map object, so the three lists stay aligned. A strikeTime of zero is
        /// ignored, and two strikes with the same strike time share one entry, with the later call
        /// winning. Values are copied into the log's own object, so later changes to the caller's
        /// object do not reach it.
        /// </summary>
        public void SaveRayLogNode(RayLog solarRayLog)
        {
            if (solarRayLog.strikeTime==0) { return; }
            RayLog saveLog = null;
            int count=RayLog.Count;
            for (int i =0; i < count; i++)
            {
                var log=RayLog[i];
                if (log.strikeTime == solarRayLog.strikeTime) {
                    saveLog=log;
                    break;
                }
            }
            if(saveLog == null)
            {
                saveLog = new RayLog();
                saveLog.strikeTime = solarRayLog.strikeTime;
                RayLog.Add(saveLog);
                RayObject.Add(new GameObject());
                MapObject.Add(new GameObject());
            }
            saveLog.strikeTime = solarRayLog.strikeTime;
            saveLog.endTime = solarRayLog.endTime;
            saveLog.Landed = solarRayLog.Landed;
            saveLog.targetOrbitInclination = solarRayLog.targetOrbitInclination;
            saveLog.targetOrbitEccentricity = solarRayLog.targetOrbitEccentricity;
            saveLog.targetOrbitSemiMajorAxis = solarRayLog.targetOrbitSemiMajorAxis;
            saveLog.targetOrbitLAN = solarRayLog.targetOrbitLAN;
            saveLog.targetOrbitArgumentOfPeriapsis = solarRayLog.targetOrbitArgumentOfPeriapsis;
            saveLog.targetOrbitMeanAnomalyAtEpoch = solarRayLog.targetOrbitMeanAnomalyAtEpoch;
            saveLog.targetOrbitEpoch = solarRayLog.targetOrbitEpoch;
            saveLog.targetOrbitBodyname = solarRayLog.targetOrbitBodyname;
            saveLog.sourceOrbitInclination = solarRayLog.sourceOrbitInclination;
            saveLog.sourceOrbitEccentricity = solarRayLog.sourceOrbitEccentricity;
            saveLog.sourceOrbitSemiMajorAxis = solarRayLog.sourceOrbitSemiMajorAxis;
            saveLog.sourceOrbitLAN = solarRayLog.sourceOrbitLAN;
            saveLog.sourceOrbitArgumentOfPeriapsis = solarRayLog.sourceOrbitArgumentOfPeriapsis;
            saveLog.sourceOrbitMeanAnomalyAtEpoch = solarRayLog.sourceOrbitMeanAnomalyAtEpoch;
            saveLog.sourceOrbitEpoch = solarRayLog.sourceOrbitEpoch;
            saveLog.sourceOrbitBodyname = solarRayLog.sourceOrbitBodyname;
            saveLog.sourceDps = solarRayLog.sourceDps;

        }
        /// <summary>
        /// Runs the strike schedule each physics step. First the object lists are grown with new
        /// GameObjects or trimmed from the end to the log's count. Then every entry is positioned
        /// and drawn, fired if its strike time is reached, and shut down if its end time has
        /// passed; ended entries are destroyed in a second pass.
        /// </summary>
        private void FixedUpdate()
        {
            if (RayLog != null && RayLog.Count != 0)
            {

                int RayLogCount = RayLog.Count;
                int ObjCount = RayObject.Count;
                int MapCount=MapObject.Count;
                if(ObjCount < RayLogCount)
                {
                    // Adds exactly RayLogCount minus ObjCount objects, using the counts read
                    // before the loop; for example, 5 entries and 3 objects gives two new ones.
                    for (int i = 0; i < (RayLogCount-ObjCount); i++)
                    {
                        Debug.Log("<color=green>[RayMonitor] </color>RayObj is not enough, create new");
                        RayObject.Add(new GameObject());
                    }
                }
                else if( ObjCount > RayLogCount)
                {
                    Debug.Log("<color=green>[RayMonitor] </color>RayObj is more, remove some");
                    RayObject.RemoveRange(RayLogCount,ObjCount-RayLogCount);
                }

                if (MapCount < RayLogCount)
                {
                    for (int i = 0; i < (RayLogCount - MapCount); i++)
                    {
                        Debug.Log("<color=green>[RayMonitor] </color>MapObj is not enough, create new");
                        MapObject.Add(new GameObject());
                    }
                }
                else if (MapCount > RayLogCount)
                {
                    Debug.Log("<color=green>[RayMonitor] </color>MapObj is more, remove some");
                    MapObject.RemoveRange(RayLogCount, MapCount - RayLogCount);
                }
                for (int i = 0; i < RayLogCount; i++)
                {
                    RayLog r = RayLog[i];
                    GameObject RayObj = RayObject[i];
                    GameObject MapObj = MapObject[i];

                    // Map markers are re-layered and activated every step; Update sets them
                    // inactive again outside map view and the tracking station.
                    MapObj.SetLayerRecursive(10);
                    MapObj.SetActive(true);

                    // The source position is rebuilt from the stored Keplerian elements each step,
                    // so the beam follows the source along its orbit; GetBodyByName resolves the
                    // saved body name.
                    var sourceOrbit = new Orbit(
                        r.sourceOrbitInclination,
                        r.sourceOrbitEccentricity,
                        r.sourceOrbitSemiMajorAxis,
                        r.sourceOrbitLAN,
                        r.sourceOrbitArgumentOfPeriapsis,
                        r.sourceOrbitMeanAnomalyAtEpoch,
                        r.sourceOrbitEpoch,
                        FlightGlobals.GetBodyByName(r.sourceOrbitBodyname)
                        );
                    Vector3d TargetPosition;
                    // For landed targets the first three target fields are passed as latitude,
                    // longitude and altitude and give a surface point that rotates with the body;
                    // otherwise the target's orbit is propagated to the current time.
                    if (r.Landed)
                    {
                        TargetPosition = LatLon.GetWorldSurfacePosition(
                            FlightGlobals.GetBodyByName(r.targetOrbitBodyname).BodyFrame,
                            FlightGlobals.GetBodyByName(r.targetOrbitBodyname).position,
                            FlightGlobals.GetBodyByName(r.targetOrbitBodyname).Radius,
                            r.targetOrbitInclination,
                            r.targetOrbitEccentricity,
                            r.targetOrbitSemiMajorAxis
                            );
                    }
                    else
                    {
                        var targetOrbit = new Orbit(
                        r.targetOrbitInclination,
                        r.targetOrbitEccentricity,
                        r.targetOrbitSemiMajorAxis,
                        r.targetOrbitLAN,
                        r.targetOrbitArgumentOfPeriapsis,
                        r.targetOrbitMeanAnomalyAtEpoch,
                        r.targetOrbitEpoch,
                        FlightGlobals.GetBodyByName(r.targetOrbitBodyname)
                        );
                        TargetPosition = targetOrbit.getPositionAtUT(Planetarium.GetUniversalTime());
                    }

                    // The map marker is drawn for every entry from the moment it is saved, so it
                    // shows the beam travelling toward the target before the strike.
                    FireMapLaser(r,MapObj,TargetPosition, sourceOrbit);
                    // Once strike time is reached, the beam fires if the active vessel is within
                    // 10 km of the target; otherwise it fires only when a loaded vessel is within
                    // 4 km.
                    if (r.strikeTime <= Planetarium.GetUniversalTime())
                    {
                        RayObj.SetActive(true);

                        if (FlightGlobals.ActiveVessel && (FlightGlobals.ActiveVessel.orbit.getPositionAtUT(Planetarium.GetUniversalTime()) - TargetPosition).magnitude <= 1e4)
                        {
                            FireLaser(r, RayObj, TargetPosition, sourceOrbit);
                        }
                        else
                        {

                            foreach (var vessel in FlightGlobals.Vessels)
                            {


                                // FireLaser runs once per frame, for the first loaded vessel in range.
                                if ((vessel.orbit.getPositionAtUT(Planetarium.GetUniversalTime()) - TargetPosition).magnitude <= 4e3)
                                {

                                    if (vessel.loaded)
                                    {
                                        FireLaser(r, RayObj, TargetPosition, sourceOrbit);
                                        break;
                                    }

                                }
                            }
                        }
                    }

                    // After end time, vessels within 1 km of the target that are not loaded are
                    // destroyed outright, and the beam and marker are hidden before the removal
                    // pass below.
                    if (r.endTime <= Planetarium.GetUniversalTime())
                    {
                        foreach (var vessel in FlightGlobals.Vessels)
                        {
                            if ((vessel.orbit.getPositionAtUT(Planetarium.GetUniversalTime()) - TargetPosition).magnitude <= 1e3)
                            {
                                if (!vessel.loaded)
                                {
                                    Debug.Log("<color=green>[RayMonitor] </color>Destroy non-loaded vessel" + vessel.name);
                                    vessel.Die();
                                }
                            }
                        }
                        MapObj.transform.localScale = Vector3.zero;
                        MapObj.SetActive(false);
                        RayObj.SetActive(false);
                    }

                }
                // Entries are removed after the loop, so indices stay aligned for the whole pass.
                // The objects of ended entries are destroyed and removed at the same indices.
                for (int i = RayLogCount - 1; i >= 0; i--)
                {
                    if (RayHasEnd(RayLog[i]))
                    {
                        Destroy(RayObject[i]);
                        Destroy(MapObject[i]);
                        RayObject.RemoveAt(i);
                        MapObject.RemoveAt(i);
                    }
                }
                RayLog.RemoveAll(RayHasEnd);

            }

        }

        /// <summary>
        /// Shows the map markers only while the map view is open or in the tracking station, and
        /// hides them each frame elsewhere.
        /// </summary>
        private void Update()
        {
            if (MapView.MapIsEnabled||HighLogic.LoadedScene==GameScenes.TRACKSTATION)
            {
                if(MapObject != null && MapObject.Count != 0)
                {
                    int MapObjectCount=MapObject.Count;
                    for (int i = 0; i < MapObjectCount; i++)
                    {
                        MapObject[i].SetActive(true);
                    }
                }
            }
            else
            {
                if (MapObject != null && MapObject.Count != 0)
                {
                    int MapObjectCount = MapObject.Count;
                    for (int i = 0; i < MapObjectCount; i++)
                    {
                        MapObject[i].SetActive(false);
                    }
                }
            }
        }
        /// <summary>
        /// Fires one step of the beam at TargetPosition from the source's current position. It
        /// drops time warp to the normal rate and casts a 100 km ray centred on the target. It
        /// damages or destroys the part hit, then places the effect object at the hit point, or at
        /// the ray's far end on a miss. It also refreshes the effect's particles, SunBeam triggers
        /// and line renderer. When the entry's end time has passed, the same call turns all of
        /// these off.
        /// </summary>
        private void FireLaser(RayLog r,GameObject RayObj, Vector3d TargetPosition, Orbit sourceOrbit)
        {
            TimeWarp.SetRate(0, true,true);
            double sourceDps = r.sourceDps;

            Vector3d originShift = Vector3d.zero;
            // Orbit positions are unshifted while scene colliders follow the floating origin, so
            // when an offset or Krakensbane velocity is active the code subtracts originShift
            // before casting and adds it back to hit points, keeping TargetPosition in orbit
            // coordinates.
            if (!FloatingOrigin.Offset.IsZero() || !Krakensbane.GetFrameVelocity().IsZero())
            {
                originShift = FloatingOrigin.OffsetNonKrakensbane;
                Debug.Log("<color=green>[RayMonitor] </color>Target has offset :" + originShift);
            }
            // The source position is taken at the current time, not at strike time as in
            // FireMapLaser, so the beam direction follows the moving source.
            Vector3d sourcePosition = sourceOrbit.getPositionAtUT(Planetarium.GetUniversalTime());

            Vector3d direction = Vector3d.Normalize(TargetPosition - sourcePosition);
            var distance = 100000f;

            float distanceOffset = distance / 2;


            RayObj.transform.localScale = Vector3.zero;

            // The ray starts distanceOffset, 50 km, before the target on the source side and runs
            // 100 km, so it covers 50 km on each side of the target point.
            Ray ray = new Ray(TargetPosition- direction * distanceOffset- originShift, direction);

            RaycastHit hit;
            if (Physics.Raycast(ray, out hit, distance, 9076737))
            {
                // On a hit, TargetPosition moves to the hit point and distanceOffset becomes the
                // distance from the ray start; a hit 20 km short of the target gives 30 km.
                TargetPosition = hit.point + originShift;
                distanceOffset = hit.distance;

                // Only colliders on a non-zero layer with a rigidbody are treated as parts; an EVA
                // kerbal resolves to its own part, anything else to the nearest parent Part.
                if (hit.collider.gameObject.layer != 0)
                {
                    if (hit.collider.attachedRigidbody)
                    {

                        KerbalEVA kerbal = hit.collider.gameObject.GetComponentUpwards<KerbalEVA>();
                        Part partUpwards = kerbal ? kerbal.part : hit.collider.gameObject.GetComponentInParent<Part>();

                        if (partUpwards && partUpwards.vessel)//if hit is already associated with a vessel, damage directly
                        {
                            if (partUpwards.physicalSignificance == Part.PhysicalSignificance.FULL_PHYSICS && partUpwards.rb != null)
                            {
                                // The push scales with dps and with mass up to 723; for dps 16000
                                // and mass 1.5, 16000/1600*0.08 = 0.8, and times 1.5/723 that
                                // gives about 0.0017 along the beam.
                                partUpwards.AddForce(sourceDps / 1600 * 8e-2 * direction * Mathf.Min(1, partUpwards.mass / 723));
                            }
                            // Parts of mass 1 or less explode at once. Heavier parts take dps
                            // times the physics step, scaled by mass/723 capped at 1; with dps
                            // 1000, a 0.02 s step and mass 10 they take about 0.28 per step.
                            if (partUpwards.mass<=1)
                            {
                                partUpwards.explode();
                                partUpwards.Die();
                            }
                            else
                            {
                                partUpwards.AddDamage((float)sourceDps * TimeWarp.fixedDeltaTime * Mathf.Min(1,partUpwards.mass / 723));
                            }
                            if (BDArmory.Core.BDArmorySettings.INSTAKILL) partUpwards.Destroy();
                        }
                        

                    }
                }
            }
            else
            {
                // On a miss TargetPosition is pushed 50 km past the target to the ray's far end,
                // and distanceOffset keeps its 50 km.
                TargetPosition += direction*distanceOffset;
            }
            RaycastHit sphereHit;
            // This second cast uses a different layer mask from the raycast and destroys any part
            // it touches, whatever its mass.
            if (Physics.SphereCast(ray, 4.5f, out sphereHit, distance, 9076736)) //increase ray radius size to ensure it hits target
            {

                KerbalEVA kerbal = sphereHit.collider.gameObject.GetComponentUpwards<KerbalEVA>();
                Part partUpwards = kerbal ? kerbal.part : sphereHit.collider.gameObject.GetComponentInParent<Part>();

                if (partUpwards)
                {
                    partUpwards.explode();
                    partUpwards.Die();
                }

            }
            //laser fx
            RayObj.transform.localScale = Vector3.one;
            // The effect object is placed at the hit or far-end point in scene coordinates and
            // turned to face along the beam.
            RayObj.transform.position = TargetPosition - originShift;
            RayObj.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);


            // The particle model is instantiated once per beam object and reused; later calls only
            // turn emission on.
            if (RayObj.GetComponentInChildren<KSPParticleEmitter>() == null)
            {
                Debug.Log("<color=green>[RayMonitor] </color>Can't find FX, create new");
                GameObject FXReBuild=GameDatabase.Instance.GetModel(SunbeamFXPath);
                FXReBuild = UnityEngine.Object.Instantiate(FXReBuild, TargetPosition, RayObj.transform.rotation);
                FXReBuild.SetActive(true);
                FXReBuild.transform.localScale = Vector3.one;
                FXReBuild.transform.SetParent(RayObj.transform, false);
                FXReBuild.transform.localPosition = Vector3.zero;
                FXReBuild.transform.localEulerAngles = Vector3.zero;
                foreach (KSPParticleEmitter kpe in RayObj.GetComponentsInChildren<KSPParticleEmitter>())
                {
                    kpe.emit = true;
                }
            }
            else
            {
                foreach (KSPParticleEmitter kpe in RayObj.GetComponentsInChildren<KSPParticleEmitter>())
                {
                    kpe.emit = true;
                }
            }

            if (RayObj.GetComponentInChildren<SunBeam>() == null)
            {
                Debug.Log("<color=green>[RayMonitor] </color>Can't find SB, create new");
                // A SunBeam is added on every collider object under the beam effect, so each
                // trigger volume applies damage on contact. A kinematic body is added to each of
                // those objects that lacks one, because triggers only report contacts when a
                // rigidbody is present.
                foreach (var collider in RayObj.GetComponentsInChildren<Collider>())
                {
                    GameObject sbhost = collider.gameObject;
                    if (sbhost.GetComponent<Rigidbody>() == null)
                    {
                        Debug.Log("<color=green>[RayMonitor] </color>" + sbhost.name + "Can't find RB, create new"); 
                        Rigidbody rigb = sbhost.AddComponent<Rigidbody>();
                        rigb.isKinematic = true;
                        rigb.detectCollisions = true;
                    }
                    var sb = sbhost.AddComponent<SunBeam>();
                    sb.dps = (float)sourceDps;
                    sb.Fired = true;
                    // Debris records whether the earlier Raycast hit a rigidbody; on a miss hit
                    // keeps its default value, so Debris is false.
                    sb.Debris = hit.rigidbody ? true : false;
                    sb.RayDirection = direction;
                }
            }
            else
            {
                foreach (SunBeam sb in RayObj.GetComponentsInChildren<SunBeam>())
                {
                    sb.dps = (float)sourceDps;
                    sb.Fired = true;
                    sb.Debris = hit.rigidbody ? true : false;
                    sb.RayDirection = direction;
                }
            }

            // The line runs from 2 × distanceOffset before TargetPosition up to TargetPosition: on
            // a miss that is 100 km, the whole ray, and for a hit 30 km from the ray start it
            // begins 60 km before the hit. The texture repeats once per 200 m, 250 times for 50
            // km. Its offset cycles with the frame count: frame 1234 gives 100 − 34 = 66, an
            // offset of 0.66.
            if (RayObj.GetComponent<LineRenderer>() == null)
            {
                Debug.Log("<color=green>[RayMonitor] </color>Can't find LR, create new");
                LineRenderer lr= RayObj.AddComponent<LineRenderer>();
                Color color = Color.white;
                color.a = color.a /2;
                lr.material = new Material(Shader.Find("KSP/Particles/Additive"));
                lr.material.SetColor("_TintColor", color);
                lr.material.mainTexture = GameDatabase.Instance.GetTexture("KFC/Textures/lazer", false);
                lr.material.mainTextureScale = new Vector2((distanceOffset) / 200, 1);
                float offsetSpeed = 100 - (Time.frameCount % 100);
                lr.material.mainTextureOffset = new Vector2(offsetSpeed / 100, 0);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.startWidth = 4e2f;
                lr.endWidth = 4e2f;
                lr.positionCount = 2;
                lr.SetPosition(0, TargetPosition - 2 * direction * distanceOffset- originShift);
                lr.SetPosition(1, TargetPosition - originShift);
                lr.useWorldSpace = true;
                lr.enabled = true;
            }
            else
            {
                LineRenderer lr = RayObj.GetComponent<LineRenderer>();
                Color color = Color.white;
                color.a = color.a / 2;
                // The previous material is destroyed before a new one is assigned, because a
                // material created with new Material lives until destroyed and one is created on
                // every call.
                Destroy(lr.material);
                lr.material = new Material(Shader.Find("KSP/Particles/Additive"));
                lr.material.SetColor("_TintColor", color);
                lr.material.mainTexture = GameDatabase.Instance.GetTexture("KFC/Textures/lazer", false);
                lr.material.mainTextureScale = new Vector2((distanceOffset) / 200, 1);
                float offsetSpeed = 100 - (Time.frameCount % 100);
                lr.material.mainTextureOffset = new Vector2(offsetSpeed / 100, 0);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.startWidth = 4e2f;
                lr.endWidth = 4e2f;
                lr.positionCount = 2;
                lr.SetPosition(0, TargetPosition - 2 * direction * distanceOffset - originShift);
                lr.SetPosition(1, TargetPosition - originShift);
                lr.useWorldSpace = true;
                lr.enabled = true;
                if (r.endTime <= Planetarium.GetUniversalTime()) 
                {
                    lr.enabled = false;
                }
            }

            // After end time the line, the particles and the SunBeam triggers are switched off,
            // and Fired and Debris are cleared on every SunBeam.
            if (r.endTime <= Planetarium.GetUniversalTime())
            {
                LineRenderer lr = RayObj.GetComponent<LineRenderer>();
                lr.enabled = false;
                foreach (KSPParticleEmitter kpe in RayObj.GetComponentsInChildren<KSPParticleEmitter>())
                {
                    kpe.emit = false;
                }
                foreach (SunBeam sb in RayObj.GetComponentsInChildren<SunBeam>())
                {
                    sb.Fired = false;
                    sb.Debris = false;
                }
            }

        }



        /// <summary>
        /// Places the map marker for one entry in scaled space. Its front is the point the beam has
        /// reached: before strikeTime it lies lightspeed × remaining seconds short of the target,
        /// on the line from the source's position at strike time. Being 2 s early, for example,
        /// puts it 6e8 m back; from strikeTime on it sits at the target. The marker is then turned
        /// to face that source position.
        /// </summary>
        private void FireMapLaser(RayLog r, GameObject MapObj, Vector3d MapTargetPosition, Orbit sourceOrbit)
        {
            // The map model is instantiated once, when the marker has no MeshRenderer yet, and
            // reused afterwards.
            if (MapObj.GetComponentInChildren<MeshRenderer>() == null)
            {
                Debug.Log("<color=green>[RayMonitor] </color>Can't find Map Model, create new");
                GameObject MapReBuild = GameDatabase.Instance.GetModel(RayMapModelPath);
                MapReBuild = UnityEngine.Object.Instantiate(MapReBuild, MapObj.transform.position, MapObj.transform.rotation);
                MapReBuild.SetActive(true);
                MapReBuild.transform.localScale = Vector3.one;
                MapReBuild.transform.SetParent(MapObj.transform, false);
                MapReBuild.transform.localPosition = Vector3.zero;
                MapReBuild.transform.localEulerAngles = Vector3.zero;
            }

            // The source is taken at strikeTime, not now, so the marker's line stays fixed while
            // the source moves.
            Vector3d sourcePosition = sourceOrbit.getPositionAtUT(r.strikeTime);
            Vector3d direction = MapTargetPosition - sourcePosition;

            Vector3d illustratePosition= MapTargetPosition-direction.normalized*Mathf.Max(0, (float)(r.strikeTime - Planetarium.GetUniversalTime()) * lightspeed);

            Vector3d illustratePositionInScaled = ScaledSpace.LocalToScaledSpace(illustratePosition);
            Vector3d sourcePositionInScaled = ScaledSpace.LocalToScaledSpace(sourcePosition+direction.normalized*Mathf.Max(0,(float)(r.endTime- Planetarium.GetUniversalTime()) * lightspeed));

            // Width and height grow with the map camera's distance, so 50000 gives 50000/500 + 100
            // = 200. The depth is the beam length in scaled units: lightspeed times the smaller of
            // the total duration and the remaining time, divided by ScaledSpace.ScaleFactor. With
            // strike 100, end 110 and now 105 that is 5 × 3e8 m before dividing.
            MapObj.transform.localScale = new Vector3d(MapView.MapCamera.transform.localPosition.magnitude / 500 + 100, MapView.MapCamera.transform.localPosition.magnitude / 500 + 100, (Math.Min(r.endTime - r.strikeTime, r.endTime - Planetarium.GetUniversalTime())) * lightspeed / ScaledSpace.ScaleFactor);
            MapObj.transform.position = illustratePositionInScaled;
            MapObj.transform.LookAt(ScaledSpace.LocalToScaledSpace(sourcePosition)) ;
            
            MapObj.SetLayerRecursive(10);

        }
        /// <summary>
        /// An entry has ended once the universal time reaches its endTime; FixedUpdate uses this
        /// both to destroy objects and to drop entries.
        /// </summary>
        private static bool RayHasEnd(RayLog log)
        {
            return log.endTime <= Planetarium.GetUniversalTime();
        }
    }

    /// <summary>
    /// One strike as plain settable properties, each of which OnSave writes under its own name. For
    /// landed targets the inclination, eccentricity and semi-major axis slots carry latitude,
    /// longitude and altitude, and the other target orbit fields are not used for the target
    /// position.
    /// </summary>
    public class RayLog
    {
        public double strikeTime { get; set; }
        public double endTime { get; set; }
        public bool Landed { get; set; }
        public double targetOrbitInclination { get; set; }
        public double targetOrbitEccentricity { get; set; }
        public double targetOrbitSemiMajorAxis { get; set; }
        public double targetOrbitLAN { get; set; }
        public double targetOrbitArgumentOfPeriapsis { get; set; }
        public double targetOrbitMeanAnomalyAtEpoch { get; set; }
        public double targetOrbitEpoch { get; set; }
        public string targetOrbitBodyname { get; set; }
        public double sourceOrbitInclination { get; set; }
        public double sourceOrbitEccentricity { get; set; }
        public double sourceOrbitSemiMajorAxis { get; set; }
        public double sourceOrbitLAN { get; set; }
        public double sourceOrbitArgumentOfPeriapsis { get; set; }
        public double sourceOrbitMeanAnomalyAtEpoch { get; set; }
        public double sourceOrbitEpoch { get; set; }
        public string sourceOrbitBodyname { get; set; }
        public double sourceDps { get; set; }
    }
}
