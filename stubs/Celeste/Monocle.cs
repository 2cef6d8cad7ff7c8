// Stand-in for Monocle, Celeste's engine: scenes of entities of components, coroutines, maths helpers,
// and a renderer that only keeps what it was asked to draw.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle;

public static class Engine {
    /// <summary>
    /// A fixed sixtieth of a second in this stub, unlike Monocle, which sets it each frame from the
    /// elapsed time.
    /// </summary>
    public static float DeltaTime = 1f / 60f;
}

public class Scene {
    public readonly List<Entity> Entities = new();

    public void Add(Entity entity) {
        // The entity joins at once here, unlike Monocle, whose entity list queues adds and removes
        // until the scene next updates its lists.
        if (entity.Scene == this) return;
        Entities.Add(entity);
        entity.Added(this);
    }

    public void Remove(Entity entity) {
        if (Entities.Remove(entity)) entity.Removed(this);
    }

    public void Update() {
        foreach (Entity e in Entities.ToArray()) e.Update();
    }

    public void Render() {
        foreach (Entity e in Entities.ToArray()) e.Render();
    }
}

public class Entity {
    public Vector2 Position;
    public int Tag;
    public Scene Scene { get; private set; }
    public readonly List<Component> Components = new();

    public Entity(Vector2 position) { Position = position; }
    public Entity() { }

    public virtual void Added(Scene scene) {
        Scene = scene;
        foreach (Component c in Components.ToArray()) c.EntityAdded(scene);
    }

    public virtual void Removed(Scene scene) {
        foreach (Component c in Components.ToArray()) c.EntityRemoved(scene);
        Scene = null;
    }

    public virtual void Update() {
        foreach (Component c in Components.ToArray())
            if (c.Active && c.Entity == this) c.Update();
    }

    public virtual void Render() {
        foreach (Component c in Components.ToArray())
            if (c.Visible) c.Render();
    }

    public void Add(Component component) {
        Components.Add(component);
        component.Added(this);
    }

    public void Remove(Component component) {
        if (Components.Remove(component)) component.Removed(this);
    }

    public T Get<T>() where T : Component {
        foreach (Component c in Components)
            if (c is T t) return t;
        return null;
    }

    public void AddTag(int tag) { Tag |= tag; }

    public void RemoveSelf() { Scene?.Remove(this); }
}

public class Component {
    public bool Active, Visible;
    public Entity Entity { get; private set; }
    public Scene Scene => Entity?.Scene;

    public Component(bool active, bool visible) { Active = active; Visible = visible; }

    public virtual void Added(Entity entity) { Entity = entity; }
    public virtual void Removed(Entity entity) { Entity = null; }
    public virtual void EntityAdded(Scene scene) { }
    public virtual void EntityRemoved(Scene scene) { }
    public virtual void Update() { }
    public virtual void Render() { }

    public void RemoveSelf() { Entity?.Remove(this); }
}

/// <summary>Steps an IEnumerator once a frame; <c>yield return null</c> waits one frame.</summary>
public class Coroutine : Component {
    private readonly IEnumerator routine;
    private readonly bool removeOnComplete;
    private bool finished;

    public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
        routine = functionCall;
        this.removeOnComplete = removeOnComplete;
    }

    /// <summary>
    /// Whatever is yielded waits one frame here, unlike Monocle, where a yielded float waits that
    /// many seconds and a yielded IEnumerator runs to its end first.
    /// </summary>
    public override void Update() {
        if (finished || routine.MoveNext()) return;
        finished = true;
        if (removeOnComplete) RemoveSelf();
    }
}

public static class Calc {
    public static float Approach(float val, float target, float maxMove) =>
        val <= target ? Math.Min(val + maxMove, target) : Math.Max(val - maxMove, target);

    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

    public static float ClampedMap(float val, float min, float max, float newMin, float newMax) =>
        newMin + (newMax - newMin) * Clamp((val - min) / (max - min), 0f, 1f);

    public static float NextFloat(this Random random) => random.NextSingle();

    public static Vector2 Rotate(this Vector2 vec, float angleRadians) {
        float cos = MathF.Cos(angleRadians), sin = MathF.Sin(angleRadians);
        return new Vector2(vec.X * cos - vec.Y * sin, vec.X * sin + vec.Y * cos);
    }
}

public static class Ease {
    public static float CubeOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);
}

/// <summary>Renderer stand-in: keeps each line drawn.</summary>
public static class Draw {
    public static readonly List<(Vector2 From, Vector2 To, Color Color, float Thickness)> Lines = new();

    public static void Line(Vector2 from, Vector2 to, Color color, float thickness) => Lines.Add((from, to, color, thickness));
}
