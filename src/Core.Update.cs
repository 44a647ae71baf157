/*
 * Runs the mod's tearing and splitting. UpdateHand keeps a Grip per hand in _grips, gathers the
 * NPC's joints, finds the ones binding the held part to its largest neighbouring side, and calls
 * Tear once their strongest force has stayed at or above _force for _hold seconds. UpdateSplit
 * follows one two-handed hold through the _split fields and calls Split once the controllers have
 * stayed _splitStretch past their starting distance for _splitHold. Both timers add Time.deltaTime
 * on each call and drop to zero on any call under the limit.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppHurricaneVR.Framework.Core.Player;
using Il2CppActiveRagdoll;

// MelonLoader finds the mod's class through this.
[assembly: MelonInfo(typeof(LimbTear.Core), "LimbTear", "1.0.0", "LimbTear developers")]

namespace LimbTear;

public partial class Core
{
    private void UpdateHand(HVRHexaBodyHands hands)
    {
        var part = HeldPart(hands, out var npc);
        _grips.TryGetValue(hands.Pointer, out var grip);
        // A grip left over from an empty hand or from another part is logged and dropped first, so
        // a new part never inherits the old part's timer or maximum.
        if (grip != null && (part == null || grip.Limb != part.Pointer))
        {
            LogGrip(grip);
            _grips.Remove(hands.Pointer);
            grip = null;
        }
        if (part == null || !Allowed(part.name)) return;
        grip ??= _grips[hands.Pointer] = new Grip { Limb = part.Pointer, Name = part.name };

        // Each edge is (body pointer, connected body pointer, joint), taken from every joint under
        // the NPC, inactive ones included; joints that IsFree accepts are skipped.
        var edges = new List<(nint, nint, ConfigurableJoint)>();
        foreach (var j in npc.GetComponentsInChildren<ConfigurableJoint>(true))
            if (j.connectedBody != null && !IsFree(j))
                edges.Add((j.GetComponent<Rigidbody>().Pointer, j.connectedBody.Pointer, j));

        // The biggest side is the body the part hangs from; smaller sides come off with the part.
        HashSet<nint> body = null;
        foreach (var (a, b, _) in edges)
        {
            // n is the part's neighbour across this edge, or zero when the edge does not touch the
            // part.
            var n = a == part.Pointer ? b : b == part.Pointer ? a : IntPtr.Zero;
            if (n == IntPtr.Zero) continue;
            var side = Reach(edges, n, part.Pointer);
            // The strict > keeps the first side found on a tie. For ForeArm_L in the stub level,
            // the neighbours are UpperArm_L and Hand_L, and the larger of their two sets wins.
            if (body == null || side.Count > body.Count) body = side;
        }
        if (body == null) return;

        var cuts = new List<ConfigurableJoint>();
        var pull = 0f;
        foreach (var (a, b, j) in edges)
        {
            // Only joints from the part into the winning side are cut; joints to the smaller sides
            // stay, so those bodies come away with the part.
            if (!(a == part.Pointer && body.Contains(b) || b == part.Pointer && body.Contains(a))) continue;
            cuts.Add(j);
            // The pull is the largest single joint force, not the sum.
            pull = Mathf.Max(pull, j.currentForce.magnitude);
        }

        grip.Max = Mathf.Max(grip.Max, pull);
        // A single spike is not enough: the pull has to last HoldTime.
        grip.Over = pull >= _force.Value ? grip.Over + Time.deltaTime : 0f;
        // With a hold of 0.18 s and frames of 0.05 s, the fourth frame in a row over the limit
        // reaches 0.20 and tears.
        if (grip.Over < _hold.Value) return;
        grip.Over = 0f;
        Tear(npc, part, cuts, pull);
    }

    private void UpdateSplit()
    {
        // Only active hands under the rig count, and the last one found on each side wins.
        HVRHexaBodyHands left = null, right = null;
        foreach (var h in _rig.GetComponentsInChildren<HVRHexaBodyHands>(includeInactive: false))
            if (h.IsLeft) left = h;
            else right = h;
        StickHealth npc = null;
        var part = _split.Value && left != null && right != null ? HeldPart(left, out npc) : null;
        var other = part != null ? HeldPart(right, out _) : null;
        // The split goes ahead only while both hands hold the same part.
        if (other == null || other.Pointer != part.Pointer) part = null;

        if (part == null || part.Pointer != _splitPart)
        {
            if (_splitPart != IntPtr.Zero && _verbose.Value)
                LoggerInstance.Msg($"Let go of the split: widest pull {_splitMax:F2} m (split at {_splitStretch.Value:F2} m)");
            _splitPart = IntPtr.Zero;
            if (part == null) return;
        }

        var hl = left.Target.position;
        var hr = right.Target.position;
        var apart = (hr - hl).magnitude;
        // The pull counts from where the controllers were when both hands took hold.
        if (_splitPart == IntPtr.Zero)
        {
            _splitPart = part.Pointer;
            _splitBase = apart;
            _splitOver = _splitMax = 0f;
        }
        // Controllers 0.4 m apart at the grab and 0.7 m apart now give a pull of 0.3 m.
        var pull = apart - _splitBase;
        _splitMax = Mathf.Max(_splitMax, pull);
        _splitOver = pull >= _splitStretch.Value ? _splitOver + Time.deltaTime : 0f;
        if (_splitOver < _splitHold.Value) return;
        // Clearing the part makes the next frame begin a new hold from where the hands are now.
        _splitPart = IntPtr.Zero;
        Split(npc, part, left, right, hl, hr, pull);
    }
}
