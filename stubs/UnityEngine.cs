// Stand-in for the Unity engine as Il2CppInterop wraps it: objects, components and the transform tree, with
// no physics and no rendering. Transforms hold world positions; the host sets what physics would.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    public virtual string name { get; set; }

    // False once destroyed, though the managed wrapper lives on.
    public static implicit operator bool(Object o) => o is not null && !o.WasCollected;

    /// <summary>
    /// This stub checks only activeSelf on the object that holds the component, whereas Unity's
    /// FindObjectOfType also skips objects under an inactive parent.
    /// </summary>
    public static T FindObjectOfType<T>() where T : Object =>
        GameObject.All.Where(g => g.activeSelf).SelectMany(g => g.Components).OfType<T>().FirstOrDefault();

    public static void Destroy(Object o)
    {
        // Destruction takes effect at once here; Unity waits until after the current Update loop
        // to destroy the object.
        o.WasCollected = true;
        if (o is Component c) c.gameObject.Components.Remove(c);
        if (o is not GameObject g || !GameObject.All.Remove(g)) return;
        foreach (var t in g.transform.children) Destroy(t.gameObject);
        foreach (var k in g.Components) k.WasCollected = true;
    }

    // A prefab here is a bare object, so the copy takes its name and active state.
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
    {
        var copy = new GameObject(original.name + "(Clone)");
        copy.SetActive(original.activeSelf);
        copy.transform.parent = parent;
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> All = new();
    internal readonly List<Component> Components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        All.Add(this);
    }

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public void SetActive(bool value) => activeSelf = value;
    public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        Components.Add(c);
        return c;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        // Inactive objects hide their whole subtree unless asked for.
        if (!includeInactive && !gameObject.activeSelf) return Array.Empty<T>();
        return GetComponents<T>().Concat(transform.children.SelectMany(t => t.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    /// <summary>
    /// Unity's GetComponentInParent by default searches only active objects; this stub also returns
    /// components on inactive ones.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parent)
            if (t.GetComponent<T>() is { } c) return c;
        return default;
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    private Transform _parent;
    /// <summary>
    /// This is a plain world-position field, so moving a parent leaves its children where they are,
    /// unlike Unity, where they follow.
    /// </summary>
    public Vector3 position;
    public Quaternion rotation = new(0, 0, 0, 1);

    public Transform parent
    {
        get => _parent;
        set
        {
            _parent?.children.Remove(this);
            (_parent = value)?.children.Add(this);
        }
    }

    public Vector3 up => rotation * new Vector3(0, 1, 0);
    public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
}

public class Behaviour : Component { public bool enabled = true; }
public class MonoBehaviour : Behaviour { }
public class Collider : Component { }
/// <summary>
/// This stub always gives the transform's position, whereas Unity derives the centre of mass from
/// the colliders and any centerOfMass that is set.
/// </summary>
public class Rigidbody : Component { public Vector3 worldCenterOfMass => transform.position; }

public class ParticleSystem : Component
{
    public bool isPlaying;
    public void Play(bool withChildren) => isPlaying = true;
}

public class Joint : Component
{
    public Rigidbody connectedBody;
    public Vector3 anchor;
    public Vector3 currentForce; // set by the host, as physics would
}

public class ConfigurableJoint : Joint
{
    public ConfigurableJointMotion xMotion, yMotion, zMotion, angularXMotion, angularYMotion, angularZMotion;
    public JointProjectionMode projectionMode;
    public JointDrive xDrive, yDrive, zDrive, angularXDrive, angularYZDrive, slerpDrive;
}

public struct JointDrive { public float positionSpring, positionDamper, maximumForce; }
public enum ConfigurableJointMotion { Locked, Free }
public enum JointProjectionMode { None }

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    public float magnitude => MathF.Sqrt(Dot(this, this));
    public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => a + -b;
    public static Vector3 operator -(Vector3 a) => a * -1f;
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v) => (q * new Quaternion(v.x, v.y, v.z, 0) * new Quaternion(-q.x, -q.y, -q.z, q.w)).xyz;
    private Vector3 xyz => new(x, y, z);

    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        var (a, b) = (from.normalized, to.normalized);
        var (c, w) = (Vector3.Cross(a, b), 1f + Vector3.Dot(a, b));
        // Opposite directions: half a turn about any axis square to 'from'.
        if (w < 1e-6f) (c, w) = (Vector3.Cross(a, MathF.Abs(a.x) < 0.9f ? new(1, 0, 0) : new(0, 1, 0)), 0f);
        var n = MathF.Sqrt(Vector3.Dot(c, c) + w * w);
        return new(c.x / n, c.y / n, c.z / n, w / n);
    }

    // Turns the forward axis onto the direction, with the roll the shortest turn gives.
    public static Quaternion LookRotation(Vector3 forward) => FromToRotation(new(0, 0, 1), forward);
}

public struct Plane
{
    public Vector3 normal;
    public float distance;
    public Plane(Vector3 inNormal, Vector3 inPoint) => distance = -Vector3.Dot(normal = inNormal.normalized, inPoint);
}

public static class Mathf
{
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
}

public static class Random
{
    private static readonly System.Random Rng = new();
    private static float Next => (float)Rng.NextDouble() * 2 - 1;

    public static Vector3 insideUnitSphere => new Vector3(Next, Next, Next) is var v && v.magnitude <= 1f ? v : insideUnitSphere;
}

public static class Time
{
    public static float deltaTime { get; set; } // set by the host each frame
}
