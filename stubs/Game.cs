// Stand-ins for the game's own classes: the HexaBody rig, its HurricaneVR hands and the active-ragdoll NPCs.
// No mesh is cut and no sound is played; what the game would do is remembered for the host to read.
using System.Collections.Generic;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppHexabodyVR.PlayerController
{
    public class HexaBodyPlayer4 : MonoBehaviour { }

    public class HexaHandsBase : MonoBehaviour
    {
        public Rigidbody RigidBody;
        public Transform Target; // the tracked controller
        public bool IsLeft;
    }
}

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : MonoBehaviour { public Rigidbody Rigidbody; }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRHandGrabber : MonoBehaviour
    {
        public HVRGrabbable GrabbedTarget;
        public bool IsGrabbing => GrabbedTarget != null;
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Player
{
    public class HVRHexaBodyHands : Il2CppHexabodyVR.PlayerController.HexaHandsBase { public Grabbers.HVRHandGrabber Grabber; }
}

namespace Il2CppActiveRagdoll
{
    public class ActRagJoint : MonoBehaviour { }
    public class ActRagHipJoint : MonoBehaviour { }

    public class StickHealth : MonoBehaviour
    {
        public enum DamageType { Melee }
        public float health = 100f;
        public readonly List<string> dismembered = new();

        public void DismemberDetected(float damage, DamageType type, string region, ColliderBridge bridge)
        {
            health -= damage;
            dismembered.Add(region);
        }
    }

    public class ColliderBridge : MonoBehaviour
    {
        public string damageRegion;
        public GameObject bleedSourcePrefab;
        public bool hasArtery, arteryCut;
        public int slashSounds;
        public Plane? slicedBy;
        public void PlaySlashSound(Vector3 at, float volume) => slashSounds++;
        public void ArteryCut(Vector3 at, Vector3 dir) => arteryCut = true;

        public void SliceColliderBridge(Plane plane, Vector3 at, Vector3 push, Rigidbody blade,
            Il2CppReferenceArray<Collider> bladeColliders, Rigidbody otherHand, float force) => slicedBy = plane;
    }
}

namespace Il2Cpp
{
    public class DefaultReferences : MonoBehaviour
    {
        public static DefaultReferences Instance;
        public GameObject bleedSourcePrefab;
    }

    public class StickJointBreaker : MonoBehaviour { }
}
