using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BackFlip;

/// <summary>
/// Spins the player around a world axis through a chosen pivot. Every non-kinematic body that
/// isn't driven separately gets the same angular velocity and the linear velocity of its point
/// on a rigid body turning about the pivot: pivotVel + ω × (point − pivot), recomputed every tick.
///
/// The core carries the commanded spin plus a catch-up term toward the target angle. Each hand
/// tracks its controller inside the pinned tracking space, and the head tracks the headset the
/// same way; both on top of the rigid-body velocity at their own position.
/// </summary>
internal class BodyFlipper
{
    const float CatchUpRate = 6f;       // rad/s per rad to reconverge with the target angle
    const float MaxSpin = 15f;          // safety clamp (~2.4 rev/s)
    const float HandGain = 25f;         // 1/s hand tracking spring (velocity-level)
    const float HandTurnGain = 20f;     // hand orientation spring (velocity-level)
    const float HeadGain = 15f;         // 1/s head tracking spring
    const float MaxReach = 12f;         // m/s cap on a tracking correction
    const float MaxExitSpeed = 6f;      // m/s cap on the velocity handed back at the end
    const float MaxExitRise = 0.5f;     // m/s cap on the upward part of the exit velocity
    const float MaxEyeOffset = 0.2f;    // m: tolerate this much eyes-vs-head offset at start
    const float MaxHandOffset = 0.3f;   // m: tolerate one hand being a bit off its tracker

    readonly List<Rigidbody> _all = new();          // every non-kinematic body of the rig
    readonly List<Rigidbody> _core = new();         // constant-ω, velocity from the flip point
    readonly HashSet<int> _free = new();            // head, neck and arms: not part of the core
    readonly List<HandDrive> _hands = new();        // controller-tracking hands

    Rigidbody _pelvis, _chest, _head;
    Transform _space, _headset;
    Quaternion _pelvisStart;
    Vector3 _axis, _comVel, _omega, _com;
    bool _haveComVel;

    FlipPivot _pivotMode;
    Vector3 _pivot, _pivotVel;

    // Feet relative to pelvis, so the Feet pivot turns along with the body.
    Vector3 _feetInPelvis;

    // Pinned tracking space = chest pose + these, captured at Begin.
    Vector3 _spaceInChestPos;
    Vector3 _headInChest;
    Quaternion _spaceInChestRot;

    Vector3 _correction;

    const float StabilizeTime = 0.6f;   // s: rate-limit for after the flip ends
    const float StabilizeMaxRise = 0.8f;
    const float StabilizeMaxFlat = 5f;
    float _stabilizeLeft;

    /// <summary>Begin one flip. Returns null or a failure description (in which case the rig is untouched).</summary>
    public string Begin(Vector3 axisWorld, FlipPivot pivot)
    {
        PhysicsRig rig = Player.PhysicsRig;
        if (rig == null || rig.torso == null) return "no physics rig";

        // The tracking origin: the headset's parent.
        _headset = Player.ControllerRig != null ? Player.ControllerRig.headset : null;
        _space = _headset != null ? _headset.parent : null;
        if (_space == null) return "no tracking space";

        _pelvis = rig.torso.rbPelvis;
        _chest = rig.torso.rbChest;
        _head = rig.torso.rbHead;
        if (_pelvis == null || _chest == null || _head == null) return "missing torso rigidbodies";

        // The headset and the head rigidbody don't sit in the same place. Keep a clamped
        // correction so the pinned space lines the eyes up with the head.
        Vector3 eyeOff = Vector3.ClampMagnitude(_headset.position - _head.position, MaxEyeOffset);
        Vector3 headPos = _head.position + eyeOff;
        // With the eyes within 0.2 m of the head this is zero; at 0.5 m apart it is 0.3 m,
        // pointing from the headset toward the head.
        _correction = headPos - _headset.position;
        Drift = _correction.magnitude;
        _pivotMode = pivot;

        // Stored in pelvis-local space, so the Feet pivot at 238 turns along with the pelvis.
        _feetInPelvis = Quaternion.Inverse(_pelvis.rotation)
                        * (rig.feet.transform.position - _pelvis.position);

        CancelStabilize();

        // Every check that can refuse the flip is above this line; from here on the rig is
        // changed.
        rig.RagdollRig();
        rig.DisableBallLoco();
        rig.PhysicalLegs();
        rig.legLf.ShutdownLimb();
        rig.legRt.ShutdownLimb();

        _free.Clear();
        AddFree(_head); AddFree(rig.torso.rbNeck);

        _hands.Clear();
        AddHand(rig.leftHand, Player.LeftController);
        AddHand(rig.rightHand, Player.RightController);

        _all.Clear();
        _core.Clear();
        foreach (var rb in rig.GetComponentsInChildren<Rigidbody>())
        {
            if (rb == null || rb.isKinematic) continue;
            _all.Add(rb);
            // Head, neck and arm bodies stay in _all, so they count toward the centre of mass and
            // get the exit velocity, but they are driven separately.
            if (!_free.Contains(rb.GetInstanceID())) _core.Add(rb);
        }

        // Pin the tracking space to the chest (plus the eye correction), and note where the
        // head sits relative to the eyes.
        Quaternion inv = Quaternion.Inverse(_chest.rotation);
        _spaceInChestRot = inv * _space.rotation;
        _spaceInChestPos = inv * (_space.position + _correction - _chest.position);
        // Head = eyes − eyeOff, kept in the chest frame so it turns with the chest.
        _headInChest = inv * -eyeOff;

        _pelvisStart = _pelvis.rotation;
        _axis = axisWorld.normalized;
        // The first Tick takes the measured velocity as it is and skips the free-fall check.
        _haveComVel = false;
        Clamps = 0;
        Active = true;
        return null;
    }

    void AddFree(Rigidbody rb)
    {
        if (rb != null) _free.Add(rb.GetInstanceID());
    }

    /// <summary>
    /// Take the hand and arm bodies out of the core, and track the hand body to its controller
    /// with the offset it has right now.
    /// </summary>
    void AddHand(Hand hand, BaseController controller)
    {
        if (hand == null || controller == null || hand.physHand == null) return;
        PhysHand h = hand.physHand;
        AddFree(h.rbHand);
        AddFree(h.rbUpper);
        AddFree(h.rbLower);
        if (h.rbHand == null) return;

        Transform ct = controller.transform;
        Quaternion inv = Quaternion.Inverse(ct.rotation);
        _hands.Add(new HandDrive
        {
            Rb = h.rbHand, Controller = ct,
            OffsetPos = Vector3.ClampMagnitude(inv * (h.rbHand.position - (ct.position + _correction)), MaxHandOffset),
            OffsetRot = inv * h.rbHand.rotation
        });
    }

    /// <summary>
    /// This is the pivot velocity, not the measured one; it is 0 before the first Tick.
    /// </summary>
    public float VerticalSpeed => _haveComVel ? _pivotVel.y : 0f;

    public int Clamps { get; private set; }
    public bool Active { get; private set; }
    public float Drift { get; private set; }

    /// <summary>Rotation applied since Begin.</summary>
    public Quaternion CurrentRotation => _pelvis != null
        ? _pelvis.rotation * Quaternion.Inverse(_pelvisStart)
        : Quaternion.identity;

    public Vector3 PelvisPosition => _pelvis != null ? _pelvis.position : Vector3.zero;

    /// <summary>Where the tracking origin should be held while the rig is turning: it rides
    /// along with the chest.</summary>
    public void PinnedSpace(out Vector3 pos, out Quaternion rot)
    {
        // _chest is used without a check, so this is valid only after a successful Begin.
        rot = _chest.rotation * _spaceInChestRot;
        pos = _chest.position + _chest.rotation * _spaceInChestPos;
    }

    /// <summary>A world pose in the live tracking space, carried over into the pinned space.</summary>
    void ToPinned(Vector3 worldPos, Quaternion worldRot, out Vector3 pos, out Quaternion rot)
    {
        PinnedSpace(out Vector3 cp, out Quaternion cq);
        // InverseTransformPoint divides out the space's scale; multiplying it back keeps the
        // offset in world metres.
        Vector3 local = Vector3.Scale(_space.lossyScale,
                                      _space.InverseTransformPoint(worldPos));
        pos = cp + cq * local;
        rot = cq * (Quaternion.Inverse(_space.rotation) * worldRot);
    }

    /// <summary>
    /// One physics step. The target is the start pose turned by angleDeg about the axis; the
    /// spin is degPerSec plus a catch-up toward that target.
    /// </summary>
    public void Tick(float angleDeg, float degPerSec, float dt)
    {
        if (!Active || _pelvis == null || _chest == null) return;

        Quaternion target = Quaternion.AngleAxis(angleDeg, _axis) * _pelvisStart;
        (target * Quaternion.Inverse(_pelvis.rotation)).ToAngleAxis(out float errDeg, out Vector3 errAxis);
        // ToAngleAxis gives 0..360; 350° becomes −10°, so the catch-up takes the short way round.
        if (errDeg > 180f) errDeg -= 360f;
        // A zero error gives a degenerate axis, which means no catch-up this step.
        if (float.IsNaN(errAxis.x) || errAxis.sqrMagnitude < 1e-6f) { errAxis = _axis; errDeg = 0f; }

        // For example, 360°/s gives 6.28 rad/s; a 10° lag adds 0.1745 × 6 ≈ 1.05 rad/s.
        _omega = _axis * degPerSec * Mathf.Deg2Rad
               + errAxis.normalized * errDeg * Mathf.Deg2Rad * CatchUpRate;
        if (_omega.magnitude > MaxSpin) _omega = _omega.normalized * MaxSpin;

        // Centre of mass and mean velocity of every active body.
        float mass = 0f;
        Vector3 sum = Vector3.zero;
        Vector3 momentum = Vector3.zero;
        for (int i = 0; i < _all.Count; i++)
        {
            Rigidbody rb = _all[i]; if (rb == null) continue;
            mass += rb.mass;
            sum += rb.worldCenterOfMass * rb.mass;
            momentum += rb.velocity * rb.mass;
        }
        // With no mass, no body is touched and _comVel is not updated.
        if (mass <= 0f) return;
        _com = sum / mass;

        Vector3 newComVel = momentum / mass;

        // Clamp the acceleration: anything far from free fall since last step is rejected.
        if (_haveComVel)
        {
            Vector3 pred = _comVel + Physics.gravity * dt;
            // 0.25 is a squared length: more than 0.5 m/s away from free fall is replaced by the
            // prediction and counted in Clamps.
            if ((newComVel - pred).sqrMagnitude > 0.25f) { newComVel = pred; Clamps++; }
        }

        switch (_pivotMode)
        {
            case FlipPivot.Head:
                _pivot = _head.position;
                break;
            case FlipPivot.Feet:
                _pivot = _pelvis.position + _pelvis.rotation * _feetInPelvis;
                break;
            default:
                _pivot = _com;
                break;
        }

        if (_pivotMode == FlipPivot.Hips)
            _pivotVel = newComVel;
        else
            // Other pivots fall ballistically from the velocity they started with.
            _pivotVel = _haveComVel ? _pivotVel + Physics.gravity * dt : newComVel;

        _comVel = newComVel;
        _haveComVel = true;

        // The core bodies: ω, and velocity taken from each body's own location relative to the pivot.
        for (int i = 0; i < _core.Count; i++)
        {
            Rigidbody rb = _core[i];
            if (rb == null) continue;
            rb.velocity = BodyVelocityAt(rb.worldCenterOfMass);
            rb.angularVelocity = _omega;
        }

        // Hands and head run after the core so they use this step's _omega and _pivot.
        for (int i = 0; i < _hands.Count; i++) DriveHand(_hands[i]);
        DriveHead();
    }

    Vector3 BodyVelocityAt(Vector3 point) =>
        _pivotVel + Vector3.Cross(_omega, point - _pivot);

    void DriveHand(HandDrive h)
    {
        if (h.Rb == null || h.Controller == null) return;
        ToPinned(h.Controller.position, h.Controller.rotation, out Vector3 cp, out Quaternion cq);
        Vector3 op = cp + cq * h.OffsetPos;
        Quaternion oq = cq * h.OffsetRot;
        // 0.1 m off gives 2.5 m/s; the 12 m/s cap is reached from 0.48 m.
        Vector3 pos = Vector3.ClampMagnitude((op - h.Rb.position) * HandGain, MaxReach);
        h.Rb.velocity = BodyVelocityAt(h.Rb.position) + pos;
        (oq * Quaternion.Inverse(h.Rb.rotation)).ToAngleAxis(out float a, out Vector3 ax);
        if (a > 180f) a -= 360f;
        // When the hand already matches, the axis is degenerate and the angular velocity keeps its
        // previous value; otherwise the extra turn is capped at 30 rad/s.
        if (!float.IsNaN(ax.x) && ax.sqrMagnitude > 1e-6f)
            h.Rb.angularVelocity = _omega + Vector3.ClampMagnitude(ax.normalized * a * Mathf.Deg2Rad * HandTurnGain, 30f);
    }

    void DriveHead()
    {
        if (_head == null || _headset == null) return;
        ToPinned(_headset.position, _headset.rotation, out Vector3 eyes, out Quaternion _);
        Vector3 pull = Vector3.ClampMagnitude(
            (eyes + _chest.rotation * _headInChest - _head.position) * HeadGain, MaxReach);
        _head.velocity = BodyVelocityAt(_head.position) + pull;
    }

    public void End()
    {
        if (!Active) return;
        Active = false;

        Vector3 exitVel = _haveComVel ? _pivotVel : Vector3.zero;
        // The rise is capped first, then the length: (0, 3, 8) becomes (0, 0.5, 8), which is then
        // scaled to 6 m/s.
        if (exitVel.y > MaxExitRise) exitVel.y = MaxExitRise;
        if (exitVel.magnitude > MaxExitSpeed) exitVel = exitVel.normalized * MaxExitSpeed;

        for (int i = 0; i < _all.Count; i++)
        {
            Rigidbody rb = _all[i]; if (rb == null) continue;
            rb.velocity = exitVel;
            rb.angularVelocity = Vector3.zero;
        }

        // _all is kept because Stabilize walks it after the flip.
        _core.Clear(); _hands.Clear();

        PhysicsRig rig = Player.PhysicsRig;
        // Without a rig, stabilizing is not armed.
        if (rig == null) { _all.Clear(); return; }

        Transform hips = rig.m_pelvis;
        rig.TurnOnRig();
        rig.UnRagdollRig();

        // Stand the feet and knee back up under the pelvis, facing its yaw.
        if (hips != null)
        {
            Vector3 p = hips.position;
            Vector3 yawFwd = Vector3.ProjectOnPlane(hips.forward, Vector3.up);
            // A pelvis facing straight up or down has no yaw, so world forward is used.
            Quaternion yaw = Quaternion.LookRotation(yawFwd.sqrMagnitude > 1e-4f ? yawFwd : Vector3.forward, Vector3.up);
            // Put the feet on the floor when there is one close below, else 0.9 m under the pelvis.
            Vector3 footTgt = p + Vector3.down * 0.9f;
            // The probe reaches 0.95 m, a little past the 0.9 m fallback.
            if (GroundBelow(p, 0.95f, Player.RigManager.transform, out Vector3 ground))
                footTgt = ground + Vector3.up * Mathf.Max(0.05f, rig.footballRadius);
            rig.feet.transform.SetPositionAndRotation(footTgt, yaw);
            // The knee goes halfway between the foot and the pelvis.
            rig.knee.transform.SetPositionAndRotation(Vector3.Lerp(footTgt, p, 0.5f), yaw);
        }

        _stabilizeLeft = StabilizeTime;
    }

    /// <summary>
    /// For a short while after the flip, limit how fast any body may rise or move sideways.
    /// </summary>
    public void Stabilize(float dt)
    {
        if (_stabilizeLeft <= 0f) return;
        _stabilizeLeft -= dt;
        for (int i = 0; i < _all.Count; i++)
        {
            Rigidbody rb = _all[i];
            if (rb == null || rb.isKinematic) continue;
            Vector3 v = rb.velocity;
            bool changed = false;
            if (v.y > StabilizeMaxRise) { v.y = StabilizeMaxRise; changed = true; }
            Vector2 flat = new Vector2(v.x, v.z);
            if (flat.magnitude > StabilizeMaxFlat)
            {
                flat = flat.normalized * StabilizeMaxFlat;
                v.x = flat.x;
                v.z = flat.y;
                changed = true;
            }
            if (changed) rb.velocity = v;
        }
        // Once the window is over, the list is released; later calls return at the first check.
        if (_stabilizeLeft <= 0f) _all.Clear();
    }

    public void CancelStabilize()
    {
        _stabilizeLeft = 0f;
        // During a flip, _all still belongs to it.
        if (!Active) _all.Clear();
    }

    /// <summary>Nearest hit straight down from a point, ignoring the player's own colliders.</summary>
    static bool GroundBelow(Vector3 from, float maxDist, Transform self, out Vector3 point)
    {
        // RaycastAll returns hits in no set order, so the nearest one is picked by hand.
        var hits = Physics.RaycastAll(from, Vector3.down, maxDist, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        point = Vector3.zero;
        for (int i = 0; i < hits.Length; i++)
        {
            if (hits[i].collider.transform.IsChildOf(self)) continue;
            if (hits[i].distance >= best) continue;
            best = hits[i].distance;
            point = hits[i].point;
        }
        return best < float.MaxValue;
    }

    /// <summary>Is there anything but the player within maxHeight below the pelvis?</summary>
    public bool NearGround(Transform self, float maxHeight)
    {
        if (_pelvis == null) return false;
        var hits = Physics.RaycastAll(_pelvis.position, Vector3.down, maxHeight, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            // Any hit that isn't part of the player counts, in whatever order.
            if (!hits[i].collider.transform.IsChildOf(self)) return true;
        }
        return false;
    }

    class HandDrive
    {
        public Rigidbody Rb;
        public Transform Controller;
        public Vector3 OffsetPos;
        public Quaternion OffsetRot;
    }
}
