// The host's part, as the game and MelonLoader play it: load the level and the mod, then play frames.
// Arguments: [part to rip off] [pull in N] [part to split] [how much further apart the controllers go in m]
using System.Globalization;
using System.Reflection;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using MelonLoader;
using UnityEngine;

string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
var pull = float.Parse(Arg(1, "2500"), CultureInfo.InvariantCulture);
var apart = float.Parse(Arg(3, "0.3"), CultureInfo.InvariantCulture);

Level.Load();
var mod = (MelonMod)Activator.CreateInstance(Assembly.Load("LimbTear").GetCustomAttribute<MelonInfoAttribute>()!.SystemType)!;
mod.OnInitializeMelon();
mod.OnSceneWasInitialized(1, "Level");
Time.deltaTime = 1f / 90f;

void Frames(int count, Action<int> physics)
{
    for (var i = 0; i < count; i++)
    {
        physics(i);
        mod.OnUpdate();
        mod.OnFixedUpdate();
    }
}

// Physics pulls on the held part's joint to its parent bone (the pelvis has none) until the hand lets go.
var joint = Level.Parts[Arg(0, "ForeArm_L")].GetComponent<ConfigurableJoint>();
Level.Left.Grabber.GrabbedTarget = Level.Parts[Arg(0, "ForeArm_L")].GetComponent<HVRGrabbable>();
Frames(45, _ => { if (joint != null) joint.currentForce = new Vector3(0, pull, 0); });
Level.Left.Grabber.GrabbedTarget = null;
Frames(1, _ => { });

// The controllers move apart over ten frames, then hold there.
Level.Left.Grabber.GrabbedTarget = Level.Right.Grabber.GrabbedTarget = Level.Parts[Arg(2, "Thigh_R")].GetComponent<HVRGrabbable>();
var (l, r) = (Level.Left.Target.position, Level.Right.Target.position);
Frames(45, i =>
{
    var d = new Vector3(apart / 2 * Math.Min(1f, i / 9f), 0, 0);
    (Level.Left.Target.position, Level.Right.Target.position) = (l - d, r + d);
});
Level.Left.Grabber.GrabbedTarget = Level.Right.Grabber.GrabbedTarget = null;
Frames(1, _ => { });

Console.WriteLine($"NPC health: {Level.Npc.health}; dismembered: {string.Join(", ", Level.Npc.dismembered)}");
foreach (var bone in Level.Parts.Values)
    if (bone.GetComponent<Il2CppActiveRagdoll.ColliderBridge>()?.slicedBy is { } plane)
        Console.WriteLine($"'{bone.name}' sliced, plane normal {plane.normal}");
