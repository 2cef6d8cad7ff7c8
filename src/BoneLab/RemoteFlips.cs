using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BackFlip;

/// <summary>
/// The other players' flips, as FusionBridge hands them over. Each rig is turned about its pivot for
/// rendering only, the same way the local view is: Apply before the frame is drawn, Restore after.
/// </summary>
internal class RemoteFlips
{
    readonly List<Flip> _flips = new();

    public void Start(RigManager rig, Vector3 axis, float duration, FlipPivot pivot)
    {
        _flips.RemoveAll(f => f.Rig == rig);
        _flips.Add(new Flip { Rig = rig, Axis = axis.normalized, Duration = duration, Pivot = pivot });
    }

    public void End(RigManager rig, float recover)
    {
        Flip f = _flips.Find(x => x.Rig == rig);
        if (f == null) return;
        f.Ended = true;
        f.EndAngle = f.Angle;
        f.Recover = recover;
    }

    /// <summary>Advance each flip along the curve; after its end, recover it upright, then drop it.</summary>
    public void Update(float dt)
    {
        foreach (Flip f in _flips)
        {
            if (!f.Ended)
            {
                f.Clock += dt;
                f.Angle = 360f * FlipMath.Curve(Mathf.Clamp01(f.Clock / f.Duration));
                continue;
            }
            f.RecoverClock += dt;
            float t = f.Recover > 0f ? Mathf.Clamp01(f.RecoverClock / f.Recover) : 1f;
            f.Angle = Mathf.Lerp(f.EndAngle, 360f, FlipMath.Curve(t));
            f.Done = t >= 1f;
        }
        _flips.RemoveAll(f => f.Done);
    }

    /// <summary>Turn each flipping rig about its pivot, noting its true pose.</summary>
    public void Apply()
    {
        foreach (Flip f in _flips)
        {
            if (f.Rig == null) continue;
            Transform root = f.Rig.transform;
            f.TruePos = root.position;
            f.TrueRot = root.rotation;
            Vector3 pivot = PivotOf(f);
            Quaternion turn = Quaternion.AngleAxis(f.Angle, f.Axis);
            root.SetPositionAndRotation(pivot + turn * (f.TruePos - pivot), turn * f.TrueRot);
            f.Applied = true;
        }
    }

    public void Restore()
    {
        foreach (Flip f in _flips)
        {
            if (!f.Applied || f.Rig == null) continue;
            f.Rig.transform.SetPositionAndRotation(f.TruePos, f.TrueRot);
            f.Applied = false;
        }
    }

    public void Clear()
    {
        Restore();
        _flips.Clear();
    }

    static Vector3 PivotOf(Flip f)
    {
        PhysicsRig body = f.Rig.physicsRig;
        switch (f.Pivot)
        {
            case FlipPivot.Head: return body.torso.rbHead.position;
            case FlipPivot.Feet: return body.feet.transform.position;
            default: return body.m_pelvis.position;
        }
    }

    class Flip
    {
        public RigManager Rig;
        public Vector3 Axis;
        public FlipPivot Pivot;
        public float Duration, Clock, Angle;
        public bool Ended, Done;
        public float EndAngle, Recover, RecoverClock;
        public bool Applied;
        public Vector3 TruePos;
        public Quaternion TrueRot;
    }
}
