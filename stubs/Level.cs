// Stand-in for the game's level, as the game would load it: a HexaBody rig with a left and a right hand, and
// one active-ragdoll NPC. Loading destroys the previous scene's objects, as a scene change does.
using System.Collections.Generic;
using Il2CppActiveRagdoll;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Core.Player;
using UnityEngine;

namespace Il2Cpp;

public static class Level
{
    // bone, parent bone, offset from the parent; each _L bone has an _R twin mirrored in x
    private static readonly (string, string, float, float)[] Skeleton =
    {
        ("Pelvis", null, 0, 1f), ("Spine", "Pelvis", 0, 0.2f), ("Chest", "Spine", 0, 0.2f), ("Neck", "Chest", 0, 0.2f),
        ("Head", "Neck", 0, 0.1f), ("UpperArm_L", "Chest", -0.2f, 0.1f), ("ForeArm_L", "UpperArm_L", -0.3f, 0),
        ("Hand_L", "ForeArm_L", -0.25f, 0), ("Thigh_L", "Pelvis", -0.1f, -0.1f), ("Shin_L", "Thigh_L", 0, -0.45f),
    };

    public static readonly Dictionary<string, Rigidbody> Parts = new();
    public static HVRHexaBodyHands Left, Right;
    public static StickHealth Npc;

    public static void Load()
    {
        foreach (var go in GameObject.All.ToArray()) Object.Destroy(go);
        var rig = new GameObject("Rig").transform;
        new GameObject("Body").AddComponent<HexaBodyPlayer4>().transform.parent = rig;
        (Left, Right) = (Hand(rig, true), Hand(rig, false));
        var bleed = new GameObject("BleedSource");
        bleed.SetActive(false);
        DefaultReferences.Instance = new GameObject("DefaultReferences").AddComponent<DefaultReferences>();
        DefaultReferences.Instance.bleedSourcePrefab = bleed;
        Npc = new GameObject("NPC").AddComponent<StickHealth>();
        var puff = new GameObject("BloodSmokePuff").AddComponent<ParticleSystem>();
        puff.gameObject.SetActive(false);
        puff.transform.parent = Npc.transform;
        Parts.Clear();
        foreach (var (name, parent, x, y) in Skeleton)
        {
            Bone(name, parent, new(x, y, 0));
            if (name.EndsWith("_L")) Bone(name[..^2] + "_R", parent.Replace("_L", "_R"), new(-x, y, 0));
        }
    }

    private static HVRHexaBodyHands Hand(Transform rig, bool left)
    {
        var hand = new GameObject(left ? "LeftHand" : "RightHand").AddComponent<HVRHexaBodyHands>();
        hand.transform.parent = rig;
        hand.IsLeft = left;
        hand.Grabber = hand.gameObject.AddComponent<HVRHandGrabber>();
        hand.RigidBody = hand.gameObject.AddComponent<Rigidbody>();
        hand.gameObject.AddComponent<Collider>();
        hand.Target = new GameObject(left ? "LeftController" : "RightController").transform;
        hand.Target.parent = rig;
        hand.transform.position = hand.Target.position = new(left ? -0.2f : 0.2f, 1.2f, 0.4f);
        return hand;
    }

    private static void Bone(string name, string parent, Vector3 offset)
    {
        var up = parent != null ? Parts[parent] : null;
        var rb = Parts[name] = new GameObject(name).AddComponent<Rigidbody>();
        var go = rb.gameObject;
        go.transform.parent = up != null ? up.transform : Npc.transform;
        go.transform.position = (up != null ? up.transform.position : default) + offset;
        go.AddComponent<HVRGrabbable>().Rigidbody = rb;
        go.AddComponent<Collider>();
        var bridge = go.AddComponent<ColliderBridge>();
        bridge.damageRegion = name;
        bridge.hasArtery = name is "Neck" || name.StartsWith("Thigh");
        if (up == null)
        {
            go.AddComponent<ActRagHipJoint>();
            return;
        }
        var joint = go.AddComponent<ConfigurableJoint>();
        joint.connectedBody = up;
        joint.slerpDrive = new JointDrive { positionSpring = 1200f, maximumForce = 3000f };
        go.AddComponent<ActRagJoint>();
        go.AddComponent<StickJointBreaker>();
    }
}
