// Stand-in for the game's part in BONELAB: a level with a floor, the player's rig standing on it
// (BoneLib.Player set, OnLevelLoaded raised), a loose box and an enemy to kick, and rigs for other
// players.
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;

namespace Il2CppSLZ.Bonelab;

public class Level {
    public RigManager Rig;
    public Rigidbody Box;
    public AIBrain Enemy;

    public static Level Load(string title) {
        Physics.Clear();
        Solid(null, "Floor", new Vector3(0f, -0.5f, 0f), new Vector3(50f, 0.5f, 50f));
        var level = new Level { Rig = BuildRig("[RigManager (Blank)]", Vector3.zero) };
        level.Box = Solid(null, "Box", new Vector3(0f, 0.6f, 1.2f), new Vector3(0.25f, 0.6f, 0.25f)).AddComponent<Rigidbody>();
        level.Box.mass = 10f;
        var enemy = new GameObject("Enemy");
        level.Enemy = enemy.AddComponent<AIBrain>();
        GameObject body = Solid(enemy.transform, "EnemyBody", new Vector3(0f, 0.9f, -1.2f), new Vector3(0.25f, 0.9f, 0.25f));
        body.AddComponent<Rigidbody>().mass = 40f;
        body.AddComponent<ImpactProperties>();
        Player.RigManager = level.Rig;
        Hooking.LevelLoaded(new LevelInfo { title = title });
        return level;
    }

    static GameObject Solid(Transform parent, string name, Vector3 position, Vector3 halfExtents) {
        GameObject go = Child(parent, name, position);
        go.AddComponent<Collider>().halfExtents = halfExtents;
        return go;
    }

    /// <summary>A rig standing with its feet at that point, facing +z: the headset in the tracking
    /// space, the controllers beside it, and the physics body under it.</summary>
    public static RigManager BuildRig(string name, Vector3 feet) {
        var root = new GameObject(name);
        root.transform.position = feet;
        var rig = root.AddComponent<RigManager>();
        rig.remapHeptaRig = root.AddComponent<RemapRig>();
        rig.controllerRig = Child(root.transform, "ControllerRig", Vector3.zero).AddComponent<ControllerRig>();
        Transform space = Child(rig.controllerRig.transform, "TrackingSpace", Vector3.zero).transform;
        rig.controllerRig.headset = Child(space, "Headset", new Vector3(0f, 1.7f, 0f)).transform;
        rig.controllerRig.leftController = Child(space, "LeftController", new Vector3(-0.25f, 1.1f, 0.25f)).AddComponent<BaseController>();
        rig.controllerRig.rightController = Child(space, "RightController", new Vector3(0.25f, 1.1f, 0.25f)).AddComponent<BaseController>();

        PhysicsRig body = rig.physicsRig = Child(root.transform, "PhysicsRig", Vector3.zero).AddComponent<PhysicsRig>();
        Rigidbody Part(string part, Vector3 at, float mass) {
            var rb = Solid(body.transform, part, at, Vector3.one * 0.1f).AddComponent<Rigidbody>();
            rb.mass = mass;
            return rb;
        }
        body.torso.rbPelvis = Part("Pelvis", new Vector3(0f, 1f, 0f), 12f);
        body.m_pelvis = body.torso.rbPelvis.transform;
        body.torso.rbChest = Part("Chest", new Vector3(0f, 1.3f, 0f), 12f);
        body.torso.rbNeck = Part("Neck", new Vector3(0f, 1.5f, 0f), 2f);
        body.torso.rbHead = Part("Head", new Vector3(0f, 1.62f, 0f), 5f);
        body.knee = Part("Knee", new Vector3(0f, 0.5f, 0f), 4f);
        body.feet = Part("Feet", new Vector3(0f, body.footballRadius, 0f), 4f);
        body.feet.GetComponent<Collider>().halfExtents = Vector3.one * body.footballRadius;
        for (int side = -1; side <= 1; side += 2) {
            Hand hand = Child(body.transform, side < 0 ? "LeftHand" : "RightHand", Vector3.zero).AddComponent<Hand>();
            hand.physHand = new PhysHand {
                rbUpper = Part("UpperArm", new Vector3(0.2f * side, 1.3f, 0.05f), 2f),
                rbLower = Part("LowerArm", new Vector3(0.22f * side, 1.15f, 0.15f), 1.5f),
                rbHand = Part("Hand", new Vector3(0.25f * side, 1.1f, 0.25f), 0.5f),
            };
            if (side < 0) body.leftHand = hand; else body.rightHand = hand;
        }
        body.Stand(true);
        return rig;
    }

    static GameObject Child(Transform parent, string name, Vector3 local) {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }
}
