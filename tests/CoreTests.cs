/*
 * Tests that drive the LimbTear mod through the stub level and check what its tearing and
 * splitting leave behind. Each test gets a fresh console capture, a fresh mod instance and a
 * freshly loaded level. Pull and Stretch set what the hands hold and what physics would report,
 * then play frames. The tests then check joint motion, NPC health, bleed clones, slice planes and
 * log text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace LimbTear.Tests;

// Each test loads the level and the mod as the example host does, then plays frames of 0.05 s.
public class CoreTests
{
    private readonly StringWriter _log = new();
    private readonly MelonMod _mod;

    public CoreTests()
    {
        // All console output, the stub logger's included, goes into _log, so tests can assert on
        // the mod's messages.
        Console.SetOut(_log);
        // With frames of 0.05 s, six frames of hard pull tear a part and three do not, so the hold
        // time lies between 0.15 s and 0.30 s.
        Time.deltaTime = 0.05f;
        _mod = (MelonMod)Activator.CreateInstance(Assembly.Load("LimbTear").GetCustomAttribute<MelonInfoAttribute>().SystemType);
        _mod.OnInitializeMelon();
        Level.Load();
        // The level is loaded before OnSceneWasInitialized, as a scene load comes before its
        // callback.
        _mod.OnSceneWasInitialized(1, "Level");
    }

    private static MelonPreferences_Entry<T> Entry<T>(string id) => MelonPreferences.GetEntry<T>("LimbTear", id);
    private static ConfigurableJoint Joint(string part) => Level.Parts[part].GetComponent<ConfigurableJoint>();
    private static bool Torn(string part) => Joint(part).xMotion == ConfigurableJointMotion.Free;

    /// <summary>
    /// Counts clones of the BleedSource prefab placed directly under the part; the clone name comes
    /// from the stub's Instantiate, and inactive objects count too.
    /// </summary>
    private static int Bleeds(string part) => Level.Parts[part].GetComponentsInChildren<Transform>(true)
        .Count(t => t.name == "BleedSource(Clone)" && t.parent == Level.Parts[part].transform);

    private void Frames(int count)
    {
        for (var i = 0; i < count; i++)
        {
            _mod.OnUpdate();
            _mod.OnFixedUpdate();
        }
    }

    // The left hand holds the part while physics pulls on its joint to the parent bone, then lets go.
    private void Pull(string part, float force, int frames)
    {
        Level.Left.Grabber.GrabbedTarget = Level.Parts[part].GetComponent<HVRGrabbable>();
        // The force stays constant for every frame, because Frames never changes it.
        Joint(part).currentForce = new Vector3(0, force, 0);
        Frames(frames);
        Level.Left.Grabber.GrabbedTarget = null;
        // The extra frame lets the mod see the empty hand, so it drops and logs the grip.
        Frames(1);
    }

    // Both hands hold the part, then the controllers go this much further apart.
    private void Stretch(string part, float apart, int frames)
    {
        Level.Left.Grabber.GrabbedTarget = Level.Right.Grabber.GrabbedTarget = Level.Parts[part].GetComponent<HVRGrabbable>();
        // This first frame with both hands holding fixes the starting distance. The controllers
        // start 0.4 m apart, so a stretch of 0.3 m ends at 0.7 m.
        Frames(1);
        Level.Left.Target.position -= new Vector3(apart / 2, 0, 0);
        Level.Right.Target.position += new Vector3(apart / 2, 0, 0);
        Frames(frames);
        Level.Left.Grabber.GrabbedTarget = Level.Right.Grabber.GrabbedTarget = null;
        Frames(1);
    }

    [Fact]
    public void LoadsWithDefaultsAndTearsInANewScene()
    {
        Assert.Contains("Loaded.", _log.ToString());
        Assert.Equal(1800f, Entry<float>("TearForce").Value);
        Assert.Equal(0.18f, Entry<float>("SplitPull").Value);
        Assert.Equal(3, Entry<int>("BleedSources").Value);

        // A second load destroys the first scene's objects, so this checks that tearing still
        // works after a scene change.
        Level.Load();
        _mod.OnSceneWasInitialized(2, "Level");
        Pull("ForeArm_L", 2500f, 6);
        Assert.True(Torn("ForeArm_L"));
    }

    [Fact]
    public void HardLongPullRipsThePartOffAndKeepsItLimp()
    {
        Pull("ForeArm_L", 2500f, 6);
        Assert.True(Torn("ForeArm_L"));
        Assert.False(Level.Parts["ForeArm_L"].GetComponent<ActRagJoint>().enabled);
        Assert.False(Level.Parts["ForeArm_L"].GetComponent<StickJointBreaker>().enabled);
        Assert.False(Torn("Hand_L"));
        // DismemberDetected subtracts its damage, so 40 left means the tear dealt 60.
        Assert.Equal(40f, Level.Npc.health);
        // Three bleed sources appear on each side of the cut, matching the BleedSources default.
        Assert.Equal(3, Bleeds("ForeArm_L"));
        Assert.Equal(3, Bleeds("UpperArm_L"));
        Assert.Contains("Ripped off 'ForeArm_L'", _log.ToString());

        // the game's balancer writes a drive back; the next fixed update zeroes it
        Joint("ForeArm_L").slerpDrive = new JointDrive { positionSpring = 500f };
        Frames(1);
        Assert.Equal(0f, Joint("ForeArm_L").slerpDrive.positionSpring);
    }

    [Fact]
    public void WeakOrShortPullsTearNothing()
    {
        // 1000 N stays under the 1800 N default, so the timer never starts, but the grip still
        // records and logs its strongest pull.
        Pull("ForeArm_L", 1000f, 10);
        Assert.Contains("strongest pull 1000 N", _log.ToString());
        // 2500 N for three frames is only 0.15 s, which is short of the hold time.
        Pull("ForeArm_L", 2500f, 3);
        Assert.False(Torn("ForeArm_L"));
        Assert.Equal(100f, Level.Npc.health);
    }

    [Fact]
    public void SettingsDecideWhatTears()
    {
        Entry<bool>("AllowHead").Value = false;
        Pull("Head", 2500f, 6);
        Assert.False(Torn("Head"));
        Entry<bool>("TorsoCanTear").Value = false;
        Pull("Chest", 2500f, 6);
        Assert.False(Torn("Chest"));
        Entry<bool>("TorsoCanTear").Value = true;
        Entry<bool>("Gore").Value = false;
        Pull("Chest", 2500f, 6);
        Assert.True(Torn("Chest"));
        // Pulling the chest frees only its joint toward the largest side, the spine; the neck and
        // both arms stay joined to the chest.
        Assert.False(Torn("Neck") || Torn("UpperArm_L") || Torn("UpperArm_R"));
        // With Gore off, no bleed sources are created.
        Assert.Equal(0, Bleeds("Chest"));
        Entry<bool>("Enabled").Value = false;
        Pull("ForeArm_L", 2500f, 6);
        Assert.False(Torn("ForeArm_L"));
    }

    [Fact]
    public void PullingControllersApartSplitsThePart()
    {
        Stretch("Thigh_R", 0.3f, 6);
        var bridge = Level.Parts["Thigh_R"].GetComponent<ColliderBridge>();
        // The controllers spread along x, so the slice plane's normal points along x.
        Assert.Equal(1f, bridge.slicedBy.Value.normal.x, 3);
        // gore: artery, a sound per side, blood puff
        Assert.True(bridge.arteryCut && bridge.slashSounds == 2);
        Assert.True(Level.Npc.GetComponentsInChildren<ParticleSystem>(true).Single().isPlaying);
        Assert.Equal(40f, Level.Npc.health);
        Assert.Contains("Ripped 'Thigh_R' in half", _log.ToString());
    }

    [Fact]
    public void ShortStretchOrNoBridgeSplitsNothing()
    {
        // 0.1 m stays under the 0.18 m SplitPull default, so only the widest pull is logged.
        Stretch("Thigh_R", 0.1f, 10);
        Assert.Null(Level.Parts["Thigh_R"].GetComponent<ColliderBridge>().slicedBy);
        Assert.Contains("widest pull 0.10 m", _log.ToString());
        // Removing the thigh-free part's ColliderBridge leaves the split with nothing to slice, so
        // it logs that the part can't be split and deals no damage.
        UnityEngine.Object.Destroy(Level.Parts["Shin_L"].GetComponent<ColliderBridge>());
        Stretch("Shin_L", 0.3f, 6);
        Assert.Contains("'Shin_L' can't be split", _log.ToString());
        Assert.Equal(100f, Level.Npc.health);
    }
}
