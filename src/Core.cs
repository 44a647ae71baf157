/*
 * Lets the player rip parts off NPCs that carry StickHealth, using the settings created at
 * startup. Each frame OnUpdate locates the player's body and rig, passes every active hand rig to
 * UpdateHand and then runs UpdateSplit, catching exceptions separately for each so one failure
 * does not stop the rest. Tear cuts the joints it is given, makes them limp and stores them in
 * _torn, which OnFixedUpdate re-limps every physics step. Split slices one held part with its
 * ColliderBridge instead. Gore adds blood, sound and bleeding wounds at the cut, and a scene load
 * clears all cached references.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Player;
using Il2CppActiveRagdoll;

namespace LimbTear;

public partial class Core : MelonMod
{
    /// <summary>
    /// Settings entries, all created in OnInitializeMelon; callers read them through .Value at the
    /// moment of use, so nothing here caches their values.
    /// </summary>
    private MelonPreferences_Entry<bool> _enabled;
    private MelonPreferences_Entry<float> _force;
    private MelonPreferences_Entry<float> _hold;
    private MelonPreferences_Entry<float> _damage;
    private MelonPreferences_Entry<bool> _allowHead;
    private MelonPreferences_Entry<bool> _allowTorso;
    private MelonPreferences_Entry<bool> _verbose;
    private MelonPreferences_Entry<bool> _gore;
    private MelonPreferences_Entry<bool> _split;
    private MelonPreferences_Entry<float> _splitStretch;
    private MelonPreferences_Entry<float> _splitHold;
    private nint _splitPart;
    private float _splitBase;
    private float _splitOver;
    private float _splitMax;
    /// <summary>
    /// Gore clamps this to at least zero, so a negative setting spawns no bleed sources.
    /// </summary>
    private MelonPreferences_Entry<int> _bleedSources;

    public override void OnInitializeMelon()
    {
        var cat = MelonPreferences.CreateCategory("LimbTear");
        _enabled = cat.CreateEntry("Enabled", true);
        _force = cat.CreateEntry("TearForce", 1800f, "Tear force (N)",
            "Pull on a body part joint needed to rip it off. Lower = easier");
        _hold = cat.CreateEntry("HoldTime", 0.2f, "Hold time (s)",
            "How long the pull must stay above the tear force");
        _damage = cat.CreateEntry("DismemberDamage", 60f, "Damage on tear");
        _allowHead = cat.CreateEntry("AllowHead", true, "Heads can be ripped off");
        _allowTorso = cat.CreateEntry("TorsoCanTear", true, "Torso can be ripped apart (chest, neck, pelvis)");
        _gore = cat.CreateEntry("Gore", true, "Blood, splatter and sound on tear");
        _bleedSources = cat.CreateEntry("BleedSources", 3, "Bleeding spots per wound side");
        _split = cat.CreateEntry("SplitWithTwoHands", true, "Rip one body part in half with two hands");
        _splitStretch = cat.CreateEntry("SplitPull", 0.18f, "Split pull (m)",
            "How far apart your controllers must go past the grab (both hands on one part)");
        _splitHold = cat.CreateEntry("SplitHoldTime", 0.25f, "Split hold time (s)");
        _verbose = cat.CreateEntry("Verbose", true, "Log the strongest pull of every grab (to tune TearForce)");
        LoggerInstance.Msg("Loaded. Grab an NPC limb and pull hard to rip it off.");
    }

    // map reloads destroy everything; keeping NPC refs across them is dangerous
    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        // Clearing the grips, torn joints and body makes FindBody search again, so nothing keeps
        // pointing at objects from the old scene.
        _grips.Clear();
        _torn.Clear();
        _body = null;
    }

    private HexaBodyPlayer4 _body;
    private Transform _rig;

    private bool FindBody()
    {
        // Three checks: C# null, a freed interop wrapper (WasCollected), and Unity's implicit bool
        // for a destroyed object. WasCollected is tested before the bool conversion touches the
        // native object.
        if (_body != null && !_body.WasCollected && _body) return true;
        // The scene-wide search only runs when the cached body is missing or dead.
        _body = UnityEngine.Object.FindObjectOfType<HexaBodyPlayer4>();
        if (_body == null) return false;
        // The body's parent, when there is one, becomes the root that OnUpdate searches for hand
        // rigs.
        _rig = _body.transform.parent != null ? _body.transform.parent : _body.transform;
        return true;
    }

    /// <summary>
    /// Pull state for one grab: Over adds up time spent above the tear force, and Max keeps the
    /// peak for LogGrip.
    /// </summary>
    class Grip
    {
        public nint Limb;
        public string Name;
        public float Over;  // time the tear force has been exceeded
        public float Max;
    }

    /// <summary>
    /// Keyed by native pointers, not by managed wrappers.
    /// </summary>
    private readonly Dictionary<nint, Grip> _grips = new();
    private readonly List<ConfigurableJoint> _torn = new(); // cut joints: kept limp forever
    /// <summary>
    /// Zero spring, damper and maximum force, so a drive set to this pushes with no force.
    /// </summary>
    private static readonly JointDrive Zero = new() { positionSpring = 0f, positionDamper = 0f, maximumForce = 0f };

    public override void OnFixedUpdate()
    {
        // keep torn joints limp: the game's balance logic re-writes drives
        for (var i = _torn.Count - 1; i >= 0; i--)
        {
            var j = _torn[i];
            if (j is null || j.WasCollected || !j) _torn.RemoveAt(i);
            else Limp(j);
        }
    }

    public override void OnUpdate()
    {
        // Does nothing while disabled or while no player body is found.
        if (!_enabled.Value || !FindBody()) return;
        foreach (var hands in _rig.GetComponentsInChildren<HVRHexaBodyHands>(includeInactive: false))
        {
            try { UpdateHand(hands); }
            catch (Exception e) { LoggerInstance.Warning("LimbTear: " + e.Message); }
        }
        try { UpdateSplit(); } catch (Exception e) { LoggerInstance.Warning("Split: " + e.Message); }
    }

    // the grabbed NPC part (grip = the grabbable itself)
    private static Rigidbody HeldPart(HVRHexaBodyHands h, out StickHealth npc)
    {
        // The out value is set to null first so every early return leaves it assigned.
        npc = null;
        var grabber = h != null ? h.Grabber : null;
        // Only a hand that is currently grabbing yields a target.
        var grab = grabber != null && grabber.IsGrabbing ? grabber.GrabbedTarget : null;
        if (grab == null) return null;
        npc = grab.GetComponentInParent<StickHealth>();
        // Grabs of anything that has no StickHealth above it are ignored.
        if (npc == null) return null;
        // Prefers the grabbable's own Rigidbody and falls back to the nearest one above it.
        return grab.Rigidbody != null ? grab.Rigidbody : grab.GetComponentInParent<Rigidbody>();
    }

    // slice the part with Hexabody's own cut (mesh cut + new bridges + artery), then bleed like any other stab
    private void Split(StickHealth npc, Rigidbody part, HVRHexaBodyHands l, HVRHexaBodyHands r,
        Vector3 hl, Vector3 hr, float pull)
    {
        // Without a ColliderBridge the part is only reported and left whole.
        var bridge = part.GetComponent<ColliderBridge>();
        if (bridge == null)
        {
            LoggerInstance.Warning($"'{part.name}' can't be split (no ColliderBridge)");
            return;
        }
        // The cut plane's normal runs from the left hand to the right and passes through their
        // midpoint. Example: hl (0,1,0) and hr (0.4,1,0) give along (1,0,0) and pos (0.2,1,0),
        // which is the plane x = 0.2 across the pull.
        var along = (hr - hl).normalized;
        var pos = (hl + hr) * 0.5f;
        var plane = new Plane(along, pos);

        if (_gore.Value)
        {
            // Effects go off facing both ways; their exceptions are swallowed so the slice still
            // happens.
            try { GoreFx(npc, part, pos, along); GoreFx(npc, part, pos, -along); } catch { }
        }

        // The left hand's colliders are copied into an interop array for the slice call, which is
        // empty when that hand has no Rigidbody.
        var bladeRb = l.RigidBody;
        var bladeColls = bladeRb != null ? bladeRb.GetComponentsInChildren<Collider>() : null;
        var blade = new Il2CppReferenceArray<Collider>(bladeColls != null ? bladeColls.Length : 0);
        for (var i = 0; bladeColls != null && i < bladeColls.Length; i++) blade[i] = bladeColls[i];

        bridge.SliceColliderBridge(plane, pos, along * 2f, bladeRb, blade, r.RigidBody, 0.3f);
        // A failed damage report is logged, not thrown, so the success message still prints.
        try { npc.DismemberDetected(_damage.Value, StickHealth.DamageType.Melee, bridge.damageRegion, bridge); }
        catch (Exception e) { LoggerInstance.Warning("DismemberDetected: " + e.Message); }
        LoggerInstance.Msg($"Ripped '{part.name}' in half (pulled apart {pull:F2} m)");
    }

    private bool Allowed(string n)
    {
        // Names starting with Head, or exactly Jaw, follow AllowHead. Names containing Chest,
        // Neck, Spine or Pelvis follow TorsoCanTear, and everything else may tear. Example:
        // "LeftForearm" returns true, and "UpperChest" returns the torso setting.
        if (n.StartsWith("Head") || n == "Jaw") return _allowHead.Value;
        return !(n.Contains("Chest") || n.Contains("Neck") || n.Contains("Spine") || n.Contains("Pelvis"))
            || _allowTorso.Value;
    }

    // limbs on the far side of a cut must come off too, or the skeleton stays hanging in the air
    private static HashSet<nint> Reach(List<(nint, nint, ConfigurableJoint)> edges, nint start, nint skip)
    {
        // Breadth-first search over undirected edges from start that never enters skip. The result
        // always includes start. Example: edges A-B, B-C, C-D with start B and skip C give {B, A}.
        var found = new HashSet<nint> { start };
        var queue = new Queue<nint>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var n = queue.Dequeue();
            foreach (var (a, b, _) in edges)
            {
                // o is the far end of an edge that touches n, or zero when the edge does not touch
                // n.
                var o = a == n ? b : b == n ? a : IntPtr.Zero;
                if (o == IntPtr.Zero || o == skip || found.Contains(o)) continue;
                found.Add(o);
                queue.Enqueue(o);
            }
        }
        return found;
    }

    // cut the joints the pull runs through and leave them limp
    private void Tear(StickHealth npc, Rigidbody limb, List<ConfigurableJoint> cuts, float force)
    {
        var at = limb.worldCenterOfMass;
        foreach (var joint in cuts)
        {
            // The joint anchor in world space, used as the wound position.
            at = joint.transform.TransformPoint(joint.anchor);
            // The other body is whichever end of the joint is not the limb, compared by native
            // pointer.
            var rb = joint.GetComponent<Rigidbody>().Pointer == limb.Pointer
                ? joint.connectedBody
                : joint.GetComponent<Rigidbody>();
            // Points from the wound toward the limb, so the limb side bleeds outward along dir and
            // the other side along -dir.
            var dir = (limb.worldCenterOfMass - at).normalized;

            // With every axis Free and projection off, the joint no longer holds the two bodies
            // together.
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Free;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
            joint.projectionMode = JointProjectionMode.None;
            Limp(joint);
            // Stored so OnFixedUpdate keeps the drives at zero after the game rewrites them.
            _torn.Add(joint);
            StopDriving(joint.gameObject);

            if (_gore.Value)
            {
                Gore(npc, limb, at, dir, bleedSources: true);
                if (rb != null) Gore(npc, rb, at, -dir, bleedSources: true);
            }
        }

        try
        {
            // The damage region comes from the bridge, or the limb's name when it has none.
            var bridge = limb.GetComponent<ColliderBridge>();
            npc.DismemberDetected(_damage.Value, StickHealth.DamageType.Melee,
                bridge != null ? bridge.damageRegion : limb.name, bridge);
        }
        catch (Exception e) { LoggerInstance.Warning("DismemberDetected: " + e.Message); }
        LoggerInstance.Msg($"Ripped off '{limb.name}' ({force:F0} N, {cuts.Count} joint{(cuts.Count == 1 ? "" : "s")})");
    }

    // blood and sound without bleeding spots
    private void GoreFx(StickHealth npc, Rigidbody part, Vector3 pos, Vector3 dir) => Gore(npc, part, pos, dir, false);

    /// <summary>
    /// Each stage has its own try so a failure in one does not skip the later ones.
    /// </summary>
    private void Gore(StickHealth npc, Rigidbody part, Vector3 pos, Vector3 dir, bool bleedSources = true)
    {
        ColliderBridge bridge = null;
        try { bridge = part.GetComponent<ColliderBridge>(); } catch { }

        try
        {
            // a "source" is a cracked-open bleeding wound: spawn several around the tear
            var src = bridge != null ? bridge.bleedSourcePrefab : null;
            if (src == null && Il2Cpp.DefaultReferences.Instance != null)
                src = Il2Cpp.DefaultReferences.Instance.bleedSourcePrefab;
            // Each source lands within 3 cm of the wound, faces dir and is parented to the part so
            // it moves with it.
            if (src != null && bleedSources)
                for (var s = 0; s < Mathf.Max(0, _bleedSources.Value); s++)
                    UnityEngine.Object.Instantiate(src, pos + UnityEngine.Random.insideUnitSphere * 0.03f,
                        Quaternion.LookRotation(dir), part.transform).SetActive(true);
        }
        catch (Exception e) { LoggerInstance.Warning("Bleed source: " + e.Message); }

        try
        {
            // the part's own confetti and splash effects go off at the wound
            foreach (var ps in part.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                var n = ps.name;
                if (n.Contains("Confetti") || n.Contains("Splash")) Splash(ps, pos, dir);
            }
            // and one puff of the NPC's own blood effect, where it happened
            foreach (var ps in npc.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stops after the first match, so only one puff plays.
                if (ps != null && ps.name == "BloodSmokePuff") { Splash(ps, pos, dir); break; }
            }
        }
        catch (Exception e) { LoggerInstance.Warning("Blood particles: " + e.Message); }

        try
        {
            // the bridge's own slash sound
            if (bridge != null) bridge.PlaySlashSound(pos, 1.0f);
        }
        catch { }

        try
        {
            // a part with an artery opens it
            if (bridge != null && bridge.hasArtery) bridge.ArteryCut(pos, dir);
        }
        catch { }
    }

    // move one of the game's own blood effects to the tear, aimed where the piece flies, and let it run
    private static void Splash(ParticleSystem ps, Vector3 pos, Vector3 dir)
    {
        var t = ps.transform;
        t.position = pos;
        // Turns the effect so its up axis points along dir and keeps the rest of its orientation.
        t.rotation = Quaternion.FromToRotation(t.up, dir) * t.rotation;
        if (!ps.gameObject.activeSelf) ps.gameObject.SetActive(true);
        ps.Play(true);
    }

    // ragdoll's own drivers (ActRagJoint, hip drive, joint breakers) fight the limb and
    // contradict its new motions. Only these components are turned off, not anything else on the object
    private static void StopDriving(GameObject go)
    {
        // Only components that cast to one of the three driver types are disabled.
        foreach (var c in go.GetComponents<MonoBehaviour>())
        {
            if (c == null) continue;
            if (c.TryCast<ActRagJoint>() != null || c.TryCast<ActRagHipJoint>() != null
                || c.TryCast<Il2Cpp.StickJointBreaker>() != null) c.enabled = false;
        }
    }

    /// <summary>
    /// True when the three linear axes and angular X are Free; angular Y and Z are not checked.
    /// </summary>
    private static bool IsFree(ConfigurableJoint j) =>
        j.xMotion == ConfigurableJointMotion.Free && j.yMotion == ConfigurableJointMotion.Free
        && j.zMotion == ConfigurableJointMotion.Free && j.angularXMotion == ConfigurableJointMotion.Free;

    // the NPC character balancer keeps rewriting the drives, so write them all to zero
    private static void Limp(ConfigurableJoint j)
    {
        // All six drives are set to Zero, so none of them applies force.
        j.xDrive = j.yDrive = j.zDrive = Zero;
        j.angularXDrive = j.angularYZDrive = j.slerpDrive = Zero;
    }

    private void LogGrip(Grip g)
    {
        // Skips grabs whose peak never went above 1 N, so only real pulls are logged.
        if (_verbose.Value && g.Max > 1f)
            LoggerInstance.Msg($"Let go of '{g.Name}': strongest pull {g.Max:F0} N (tear at {_force.Value:F0} N)");
    }
}
