using BoneLib;
using UnityEngine;

namespace BackFlip;

/// <summary>
/// Turns what the player sees: the tracking space is turned about a world axis through a pivot
/// right before rendering, and put back afterwards, so the game only ever sees its true pose.
/// While a BodyFlipper follows the flip, the space is held where that body puts it instead.
/// </summary>
internal class ViewRotator
{
    Transform _space, _headset;
    Vector3 _axis, _pivotInSpace;
    Vector3 _truePos, _appliedPos;
    Quaternion _trueRot, _appliedRot;
    bool _turning, _applied;
    bool _recovering;
    float _recoverFrom, _recoverTime, _recoverClock;

    /// <summary>Degrees turned about the axis.</summary>
    public float Angle { get; set; }
    public float MaxTilt { get; private set; }
    public int RestoreMisses { get; private set; }
    public BodyFlipper Follow { get; set; }

    public Quaternion Rotation => Quaternion.AngleAxis(Angle, _axis);

    /// <summary>The pivot now, in world space: it rides along with the tracking space.</summary>
    public Vector3 Pivot => _space.position + _space.rotation * _pivotInSpace;

    /// <summary>The tracking origin: the headset's parent, null without a rig.</summary>
    public static Transform TrackingSpace()
    {
        Transform headset = Player.ControllerRig != null ? Player.ControllerRig.headset : null;
        return headset != null ? headset.parent : null;
    }

    /// <summary>Start a turn. Returns null or why it can't (in which case nothing changes).</summary>
    public string Begin(Vector3 axis, Vector3 pivot)
    {
        Transform space = TrackingSpace();
        if (space == null) return "no tracking space";
        _space = space;
        _headset = Player.ControllerRig.headset;
        _axis = axis.normalized;
        _pivotInSpace = space.InverseTransformPoint(pivot);
        Angle = 0f;
        MaxTilt = 0f;
        RestoreMisses = 0;
        _recovering = false;
        _turning = true;
        return null;
    }

    /// <summary>Note the space's true pose and set the turned (or pinned) one.</summary>
    public void ApplyForRender()
    {
        if (!_turning) return;
        if (_recovering)
        {
            _recoverClock += Time.deltaTime;
            float t = Mathf.Clamp01(_recoverClock / _recoverTime);
            Angle = Mathf.Lerp(_recoverFrom, 360f, FlipMath.Curve(t));
            if (t >= 1f) { End(); return; }
        }
        _truePos = _space.position;
        _trueRot = _space.rotation;
        if (Follow != null && Follow.Active)
        {
            Follow.PinnedSpace(out _appliedPos, out _appliedRot);
        }
        else
        {
            Vector3 pivot = Pivot;
            _appliedRot = Rotation * _trueRot;
            _appliedPos = pivot + Rotation * (_truePos - pivot);
        }
        _space.SetPositionAndRotation(_appliedPos, _appliedRot);
        _applied = true;
        MaxTilt = Mathf.Max(MaxTilt, Vector3.Angle(_headset.rotation * Vector3.up, Vector3.up));
    }

    /// <summary>Put the noted pose back, once.</summary>
    public void Restore()
    {
        if (!_applied) return;
        _applied = false;
        if (_space.position != _appliedPos || _space.rotation != _appliedRot) RestoreMisses++;
        _space.SetPositionAndRotation(_truePos, _trueRot);
    }

    /// <summary>Go on from the angle reached to a full turn over that time, then stop.</summary>
    public void BeginRecover(float seconds)
    {
        if (seconds <= 0f) { End(); return; }
        _recovering = true;
        _recoverFrom = Angle;
        _recoverTime = seconds;
        _recoverClock = 0f;
    }

    public void End()
    {
        Restore();
        _turning = false;
        _recovering = false;
    }
}
