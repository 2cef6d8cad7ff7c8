using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;

namespace BackFlip;

/// <summary>
/// The feet as weapons during a flip.
///
/// Each physics step the rotation of that step is applied to where the feet are: the
/// difference over dt is the foot velocity. Anything a foot's sphere passes over while it
/// moves fast enough gets an impulse along that velocity and, when it's an enemy, damage.
/// </summary>
internal class FlipKick
{
    const float FootRadius = 0.2f;      // reach of each foot's overlap sphere
    const float LegLength = 0.95f;      // drop from the pelvis to the feet

    readonly Action<string> _log;
    Vector3 _prevL, _prevR;
    bool _havePrev;
    readonly HashSet<int> _hitThisFlip = new HashSet<int>();

    public FlipKick(Action<string> log) { _log = log; }

    public void Begin()
    {
        _hitThisFlip.Clear();
        _havePrev = false;
    }

    /// <summary>
    /// Turn the feet about the pivot by this step's rotation, and derive their velocity from
    /// where they were one step ago.
    /// </summary>
    public void Tick(float dt, Quaternion rot, Vector3 pivot, float minFootSpeed, float force, float damage)
    {
        GetFeet(out Vector3 l, out Vector3 r);
        l = pivot + rot * (l - pivot);
        r = pivot + rot * (r - pivot);

        if (_havePrev && dt > 0f)
        {
            CheckFoot(l, (l - _prevL) / dt, minFootSpeed, force, damage);
            CheckFoot(r, (r - _prevR) / dt, minFootSpeed, force, damage);
        }
        _prevL = l;
        _prevR = r;
        _havePrev = true;
    }

    void GetFeet(out Vector3 l, out Vector3 r)
    {
        Transform root = Player.ControllerRig.transform;
        Vector3 pelvis = Player.PhysicsRig.m_pelvis.position;
        Vector3 drop = Vector3.down * LegLength;
        l = pelvis + drop - root.right * 0.12f;
        r = pelvis + drop + root.right * 0.12f;
    }

    void CheckFoot(Vector3 pos, Vector3 vel, float minFootSpeed, float force, float damage)
    {
        float speed = vel.magnitude;
        if (speed < minFootSpeed) return;

        Transform self = Player.RigManager.transform;
        var hits = Physics.OverlapSphere(pos, FootRadius, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            Collider c = hits[i];
            if (c == null) continue;
            if (c.transform.IsChildOf(self)) continue;                  // the player's own rig
            Rigidbody rb = c.attachedRigidbody;
            if (rb == null || rb.isKinematic) continue;

            AIBrain brain = rb.GetComponentInParent<AIBrain>();
            // A ragdoll's limbs are separate rigidbodies under one brain: credit the brain, punch the limb.
            int key = brain != null ? brain.GetInstanceID() : rb.GetInstanceID();
            if (!_hitThisFlip.Add(key)) continue;   // one launch + one hit per enemy per flip

            Vector3 dir = vel / speed;
            rb.AddForce(dir * force * speed, ForceMode.Impulse);
            if (brain != null && !brain.isDead) Damage(brain, c, pos, dir, damage);
            else _log($"Kick hit {rb.name} at {speed:F1} m/s");
        }
    }

    void Damage(AIBrain brain, Collider c, Vector3 pos, Vector3 dir, float damage)
    {
        var atk = new Il2CppSLZ.Marrow.Combat.Attack
        {
            damage = damage,
            origin = pos,
            direction = dir,
            normal = -dir,
            collider = c,
            attackType = Il2CppSLZ.Marrow.Data.AttackType.Blunt
        };

        var health = brain.behaviour != null ? brain.behaviour.health : null;
        float hpBefore = health != null ? health.cur_hp : -1f;

        // First route the attack through the hit collider's impact properties.
        var props = c.GetComponentInParent<ImpactProperties>();
        if (props != null) props.ReceiveAttack(atk);

        // If that left the health untouched, damage the health directly.
        if (health != null && Mathf.Approximately(health.cur_hp, hpBefore))
            health.TakeDamage(1, atk);

        _log($"KICK {brain.name}: hp {hpBefore:F2} -> {(health != null ? health.cur_hp.ToString("F2") : "?")}");
    }
}
