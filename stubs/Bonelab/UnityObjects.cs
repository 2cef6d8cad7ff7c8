// Stand-in for UnityEngine's objects: game objects with components, a transform hierarchy with world
// and local poses, rigid bodies, box colliders and a small physics step over them, and an audio
// device that only keeps what it was asked to play.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Object {
    private static int nextId;
    private readonly int id = ++nextId;
    public virtual string name { get; set; }
    public HideFlags hideFlags;

    public int GetInstanceID() => id;
}

public class GameObject : Object {
    internal readonly List<Component> components = new();
    public Transform transform { get; }

    public GameObject(string name) {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public T AddComponent<T>() where T : Component, new() {
        var c = new T { gameObject = this };
        components.Add(c);
        c.Awake();
        return c;
    }

    public T GetComponent<T>() where T : class => components.Find(c => c is T) as T;

    public T GetComponentInParent<T>() where T : class {
        for (Transform t = transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is T found) return found;
        return null;
    }

    public T[] GetComponentsInChildren<T>() where T : class {
        var found = new List<T>();
        void Walk(Transform t) {
            foreach (Component c in t.gameObject.components) if (c is T x) found.Add(x);
            foreach (Transform child in t.children) Walk(child);
        }
        Walk(transform);
        return found.ToArray();
    }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    internal virtual void Awake() { }

    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
}

/// <summary>A behaviour whose FixedUpdate the frame calls before the physics step.</summary>
public class MonoBehaviour : Component {
    internal override void Awake() => Physics.behaviours.Add(this);
    internal virtual void FixedUpdate() { }
}

public class Transform : Component {
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Transform parent { get; private set; }
    internal readonly List<Transform> children = new();

    public Vector3 position {
        get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
        set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
    }

    public Quaternion rotation {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 right => rotation * Vector3.right;
    public Vector3 forward => rotation * Vector3.forward;
    /// <summary>
    /// Always one in this stub, unlike Unity, which multiplies the scales up the hierarchy;
    /// position here also ignores scale.
    /// </summary>
    public Vector3 lossyScale => Vector3.one;

    public void SetParent(Transform newParent, bool worldPositionStays = true) {
        Vector3 p = position;
        Quaternion r = rotation;
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays) SetPositionAndRotation(p, r);
    }

    public void SetPositionAndRotation(Vector3 p, Quaternion r) {
        rotation = r;
        position = p;
    }

    public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;

    public bool IsChildOf(Transform other) {
        for (Transform t = this; t != null; t = t.parent)
            if (t == other) return true;
        return false;
    }
}

public class Rigidbody : Component {
    public Vector3 velocity, angularVelocity;
    public float mass = 1f;
    public bool isKinematic;

    internal override void Awake() => Physics.bodies.Add(this);

    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    /// <summary>
    /// The transform's position in this stub, unlike Unity, where the centre of mass can sit away
    /// from the object's pivot.
    /// </summary>
    public Vector3 worldCenterOfMass => transform.position;

    public void AddForce(Vector3 force, ForceMode mode) {
        // Every mode other than Impulse acts as Force here, unlike Unity, where Acceleration and
        // VelocityChange ignore mass and VelocityChange is not scaled by the step.
        if (mode == ForceMode.Impulse) velocity += force / mass;
        else velocity += force / mass * Time.fixedDeltaTime;
    }
}

/// <summary>A box collider, axis-aligned about its transform's position.</summary>
public class Collider : Component {
    public Vector3 halfExtents = new(0.1f, 0.1f, 0.1f);

    internal override void Awake() => Physics.colliders.Add(this);

    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    internal Vector3 Min => transform.position - halfExtents;
    internal Vector3 Max => transform.position + halfExtents;
}

public struct RaycastHit {
    public Collider collider { get; internal set; }
    public float distance { get; internal set; }
    public Vector3 point { get; internal set; }
}

public static class Physics {
    public static Vector3 gravity = new(0f, -9.81f, 0f);
    internal static readonly List<Rigidbody> bodies = new();
    internal static readonly List<Collider> colliders = new();
    internal static readonly List<MonoBehaviour> behaviours = new();

    /// <summary>A new scene: forget every body, collider and behaviour of the last one.</summary>
    internal static void Clear() { bodies.Clear(); colliders.Clear(); behaviours.Clear(); }

    /// <summary>
    /// The layerMask and query arguments are ignored in this stub, unlike Unity, which filters hits
    /// by layer and trigger setting; the same holds for OverlapSphere.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) {
        var hits = new List<RaycastHit>();
        Vector3 d = direction.normalized;
        foreach (Collider c in colliders) {
            float enter = 0f, exit = maxDistance;
            Vector3 min = c.Min, max = c.Max;
            for (int axis = 0; axis < 3 && enter <= exit; axis++) {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Math.Abs(v) < 1e-8f) { if (o < lo || o > hi) exit = -1f; continue; }
                float t1 = (lo - o) / v, t2 = (hi - o) / v;
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            if (enter <= exit && enter > 0f)
                hits.Add(new RaycastHit { collider = c, distance = enter, point = origin + d * enter });
        }
        return hits.ToArray();
    }

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
        colliders.FindAll(c => {
            Vector3 min = c.Min, max = c.Max;
            var nearest = new Vector3(Math.Clamp(position.x, min.x, max.x), Math.Clamp(position.y, min.y, max.y), Math.Clamp(position.z, min.z, max.z));
            return (nearest - position).sqrMagnitude <= radius * radius;
        }).ToArray();

    /// <summary>One physics step: gravity, velocity and spin move every non-kinematic body; a body
    /// that sinks into a collider of no body below it is put back on top and slowed by friction.</summary>
    public static void Simulate(float dt) {
        foreach (Rigidbody rb in bodies) {
            if (rb.isKinematic) continue;
            rb.velocity += gravity * dt;
            rb.position += rb.velocity * dt;
            float spin = rb.angularVelocity.magnitude;
            if (spin > 0f) rb.rotation = Quaternion.AngleAxis(spin * dt * Mathf.Rad2Deg, rb.angularVelocity) * rb.rotation;

            // Bodies never collide with one another in this stub, unlike Unity.
            float half = rb.GetComponent<Collider>()?.halfExtents.y ?? 0f;
            Vector3 p = rb.position;
            foreach (Collider floor in colliders) {
                Vector3 min = floor.Min, max = floor.Max;
                if (floor.attachedRigidbody != null || p.x < min.x || p.x > max.x || p.z < min.z || p.z > max.z) continue;
                if (p.y - half >= max.y || p.y < min.y) continue;
                rb.position = new Vector3(p.x, max.y + half, p.z);
                rb.velocity = new Vector3(rb.velocity.x * 0.9f, Math.Max(0f, rb.velocity.y), rb.velocity.z * 0.9f);
                rb.angularVelocity *= 0.9f;
            }
        }
    }
}

public class AudioClip : Object {
    public float[] samples;
    public int channels, frequency;

    /// <summary>
    /// The stream flag is ignored here, unlike Unity, where it makes a streamed clip.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };

    public bool SetData(Il2CppStructArray<float> data, int offsetSamples) {
        Array.Copy(data.array, 0, samples, offsetSamples, data.array.Length);
        return true;
    }
}

/// <summary>Audio device stand-in: keeps its state and each one-shot played.</summary>
public class AudioSource : Component {
    public AudioClip clip;
    public bool loop, playOnAwake;
    public float volume = 1f, pitch = 1f, spatialBlend;
    public bool isPlaying { get; private set; }
    public readonly List<(AudioClip Clip, float Volume)> oneShots = new();

    /// <summary>
    /// Only sets the flag: nothing plays, and isPlaying stays true, unlike Unity, where it turns
    /// false once a non-looping clip ends.
    /// </summary>
    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
    public void PlayOneShot(AudioClip clip, float volumeScale) => oneShots.Add((clip, volumeScale));
}
