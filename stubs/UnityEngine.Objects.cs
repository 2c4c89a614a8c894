// Stand-in for the engine's (UnityEngine's) objects, components, hierarchy and frame loop.
// Only the members that src/ and the example call; no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    string objectName = "";
    internal bool destroyed;

    public virtual string name { get => objectName; set => objectName = value; }

    // A destroyed object counts as null, as in the engine.
    public static implicit operator bool(Object o) => o is { destroyed: false };
    public static bool operator ==(Object a, Object b) => a || b ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => ReferenceEquals(this, o);
    public override int GetHashCode() => base.GetHashCode();

    internal Object Clone() => (Object)MemberwiseClone();

    // A game object is copied deeply, children and components, under `parent`; anything else is copied as it is.
    public static T Instantiate<T>(T original, Transform parent = null) where T : Object =>
        original is GameObject g ? (T)(Object)g.Copy(parent) : (T)original.Clone();

    public static void Destroy(Object o)
    {
        // Destruction happens at once here, while Unity's Destroy waits until after the current
        // frame's updates.
        if (o is GameObject g) g.Remove();
        else if (o is Component c) c.gameObject.components.Remove(c);
        o.destroyed = true;
    }

    public static void DestroyImmediate(Object o) => Destroy(o);

    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
}

public enum PrimitiveType { Cube, Cylinder }

public class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        all.Add(this);
    }

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

    // Turning an object on wakes the behaviours under it that have not woken yet.
    public void SetActive(bool value)
    {
        activeSelf = value;
        foreach (var b in GetComponentsInChildren<MonoBehaviour>()) b.Wake();
    }

    public T AddComponent<T>() where T : Component
    {
        var c = (T)Activator.CreateInstance(typeof(T), true);
        c.gameObject = this;
        components.Add(c);
        if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        includeInactive || activeInHierarchy
            ? components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
            : Array.Empty<T>();

    public static GameObject Find(string name) => all.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

    // A cube 1 on a side, or a cylinder 1 across and 2 tall, with a mesh, a renderer and a collider.
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var g = new GameObject(type.ToString());
        var half = type == PrimitiveType.Cube ? new Vector3(0.5f, 0.5f, 0.5f) : new Vector3(0.5f, 1f, 0.5f);
        var mesh = new Mesh();
        mesh.SetVertices(Enumerable.Range(0, 8).Select(i => Vector3.Scale(half, new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1) * 2f - Vector3.one)).ToList());
        mesh.RecalculateBounds();
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        g.AddComponent<MeshRenderer>();
        // Both shapes get a MeshCollider here, whereas Unity gives a cube a BoxCollider and a
        // cylinder a CapsuleCollider.
        g.AddComponent<MeshCollider>().sharedMesh = mesh;
        return g;
    }

    internal GameObject Copy(Transform parent)
    {
        // A top-level copy keeps the original's name, where Unity's Instantiate adds "(Clone)".
        var g = new GameObject(name) { activeSelf = activeSelf };
        foreach (var c in components.Where(c => c is not Transform))
        {
            // MemberwiseClone is shallow, so copied components share reference-type fields with
            // the originals. The behaviour's woken flag is copied too, so a copy of a woken
            // behaviour never gets Awake; Unity copies serialized fields and wakes an active copy.
            var copy = (Component)c.Clone();
            copy.gameObject = g;
            g.components.Add(copy);
        }
        g.transform.localPosition = transform.localPosition;
        g.transform.localRotation = transform.localRotation;
        g.transform.localScale = transform.localScale;
        g.transform.SetParent(parent, false);
        foreach (var child in transform.children.ToList()) child.gameObject.Copy(g.transform);
        return g;
    }

    internal void Remove()
    {
        foreach (var child in transform.children.ToList()) child.gameObject.Remove();
        transform.parent?.children.Remove(transform);
        all.Remove(this);
        destroyed = true;
        foreach (var c in components) c.destroyed = true;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    bool woken, started;

    // The engine calls a behaviour's messages by name, whatever their access.
    void Message(string name) =>
        GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);

    internal void Wake() { if (!woken) { woken = true; Message("Awake"); } }
    internal void Begin() { if (!started) { started = true; Message("Start"); } }
    internal void Tick() => Message("Update");
}

public class ScriptableObject : Object { }

public class Transform : Component
{
    internal readonly List<Transform> children = new();

    internal Transform() { }

    public Transform parent { get; private set; }
    public Transform root => parent ? parent.root : this;
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => parent ? parent.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
        set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
    }

    public Quaternion rotation
    {
        get => parent ? parent.rotation * localRotation : localRotation;
        set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
    }

    public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
    public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var local = Quaternion.Inverse(rotation) * (p - position);
        var s = lossyScale;
        return new(local.x / s.x, local.y / s.y, local.z / s.z);
    }

    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public void SetParent(Transform p) => SetParent(p, true);

    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 pos = position, scale = lossyScale;
        var rot = rotation;
        parent?.children.Remove(this);
        parent = p;
        p?.children.Add(this);
        if (!worldPositionStays) return;
        rotation = rot;
        position = pos;
        localScale = p ? new Vector3(scale.x / p.lossyScale.x, scale.y / p.lossyScale.y, scale.z / p.lossyScale.z) : scale;
    }

    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public bool IsChildOf(Transform t) => this == t || (parent && parent.IsChildOf(t));
}

/// <summary>
/// FindObjectsOfTypeAll here finds only components on game objects, never assets such as materials
/// or meshes, which Unity's also returns.
/// </summary>
public static class Resources
{
    // Active and inactive objects alike.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
        GameObject.all.SelectMany(g => g.components.OfType<T>()).ToArray();
}

public static class Time
{
    public static float deltaTime { get; private set; }
    public static float time { get; private set; }

    // The host's side of the engine's player loop: one frame of `dt` seconds. Each live behaviour's
    // Start runs once, before the frame's Updates.
    public static void Frame(float dt)
    {
        deltaTime = dt;
        time += dt;
        var live = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToList();
        foreach (var b in live) b.Begin();
        foreach (var b in live) if (b) b.Tick();
    }
}

public static class Debug
{
    public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
}
