using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace CompanyConveyor;

internal static class Belt
{
    const float Width = 1.5f, Raise = 0.2f, BedThick = 0.1f;
    const float RailHeight = 0.2f, LegSpacing = 1.5f;
    const float SwitchTurn = 270f; // relative to the panel's own orientation (the copy it was cloned from)
    const float PanelYaw = -6f, PanelRoll = 0f;

    // The switch's panel as it is cloned together from the source panel's parts.
    sealed class PanelCopy
    {
        public Transform model;
        public Vector3 modelScale;
        public GameObject holder;
        public Transform panel;
        public Vector3 mid;
        public List<GameObject> parts;
        public Transform anchor;
        public Material black;

        // `t`'s position in the panel model's local space, scaled.
        public Vector3 ModelLocal(Transform t) => Vector3.Scale(model.InverseTransformPoint(t.position), modelScale);

        // A copy of `o` on the panel, stripped of its network parts: either only the clickable trigger or only the looks.
        public GameObject Clone(GameObject o, bool clickZone)
        {
            // Under the inactive holder the copy stays inactive in the hierarchy, despite
            // SetActive(true), until it is moved onto the panel.
            var q = UnityEngine.Object.Instantiate(o, holder.transform);
            q.SetActive(true);
            // DestroyImmediate removes the network parts before reparenting makes the copy active;
            // the click zone keeps only its InteractTrigger.
            foreach (var nB in q.GetComponentsInChildren<NetworkBehaviour>(true))
                if (!clickZone || !(nB is InteractTrigger)) UnityEngine.Object.DestroyImmediate(nB);
            foreach (var s in q.GetComponentsInChildren<NetworkObject>(true))
                UnityEngine.Object.DestroyImmediate(s);
            // The click zone keeps colliders but no meshes, and the looks keep meshes but no
            // colliders, so only the trigger can be clicked.
            if (clickZone)
                foreach (var r in q.GetComponentsInChildren<MeshRenderer>(true))
                    UnityEngine.Object.DestroyImmediate(r);
            else
                foreach (var c in q.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(c);
            foreach (var r in q.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            q.transform.SetParent(panel, false);
            q.transform.localPosition = ModelLocal(o.transform) - mid;
            q.transform.localRotation = Quaternion.Inverse(model.rotation) * o.transform.rotation;
            // lossyScale works as the local scale because root, anchor and panel are never scaled.
            q.transform.localScale = o.transform.lossyScale;
            return q;
        }

        // A dark bit of panel face, as a child of the switch; pos/scale in the switch's local space.
        public void DarkFace(Vector3 pos, Vector3 scale)
        {
            var face = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(face.GetComponent<Collider>());
            face.transform.SetParent(anchor, false);
            face.transform.localPosition = pos;
            face.transform.localScale = scale;
            face.GetComponent<Renderer>().sharedMaterial = black;
        }

        // Top-level meshes only, hidden ones included.
        public bool IsTopLevel(GameObject p) => !parts.Any(q => q != p && p.transform.IsChildOf(q.transform));
    }

    // Ship-local path points, turned into world space when the belt is built.
    static readonly Vector3[] PathLocal =
    {
        new(-10.57f, -2.9f, -1.97f),
        new(-10.59f, -2.9f, -10.71f),
        new(-25.65f, -2.9f, -20.33f),
    };

    // Ship-local spot for the switch.
    static readonly Vector3 SwitchLocal = new(-13.04f, -2.9f, -2.74f);

    static GameObject root;
    static Vector3[] pts; // world space
    static float nextScan;
    static bool shipSaved;
    static CustomMessagingManager registeredFor;

    // Shared by Tick and the messages below.
    static readonly List<Material> bedMats = new();
    static GrabbableObject[] items = Array.Empty<GrabbableObject>();
    static bool on = true;
    static readonly List<AudioSource> hums = new();

    // The mixer group the ship's own speakers go through, so volume and effects apply here too.
    static AudioMixerGroup MixerGroup(StartOfRound sor) =>
        sor.elevatorTransform.GetComponentsInChildren<AudioSource>(true)
            .Select(s => s.outputAudioMixerGroup).FirstOrDefault(g => g != null);

    // A quiet latch click.
    static AudioClip Click()
    {
        if (clickClip) return clickClip;
        // 4410 samples at 44100 Hz make a 0.1 s clip; the fixed seed gives the same click every
        // time.
        var n = 4410;
        var d = new float[n];
        var r = new System.Random(2);
        for (var i = 0; i < n; i++)
        {
            float t = i / 44100f;
            d[i] = ((float)r.NextDouble() * 2f - 1f) * Mathf.Exp(-t * 90f) * 0.6f
                 + Mathf.Sin(2f * Mathf.PI * 1800f * t) * Mathf.Exp(-t * 60f) * 0.4f;
        }
        clickClip = AudioClip.Create("ConveyorClick", n, 1, 44100, false);
        clickClip.SetData(d, 0);
        return clickClip;
    }

    static void SetOn(bool v)
    {
        // The click plays only on a real change, and only once the switch and its audio source
        // exist.
        if (v != on && clickSrc) clickSrc.PlayOneShot(Click());
        on = v;
    }
    static AudioClip humClip, clickClip;
    static AudioSource clickSrc;

    static AudioClip Hum()
    {
        if (humClip) return humClip;
        // Two-second loop: a low motor hum under a quiet thump every quarter second.
        var n = 88200;
        var d = new float[n];
        var r = new System.Random(1);
        for (var i = 0; i < n; i++)
        {
            float t = i / 44100f;
            float rt = t % 0.25f;
            float hum = 0.5f * Mathf.Sin(2f * Mathf.PI * 60f * t) + 0.25f * Mathf.Sin(2f * Mathf.PI * 120f * t)
                        + 0.1f * Mathf.Sin(2f * Mathf.PI * 180f * t);
            float thump = Mathf.Exp(-rt * 60f) * ((float)r.NextDouble() * 2f - 1f) * 0.6f;
            float ratchet = ((float)r.NextDouble() * 2f - 1f) * 0.05f;
            d[i] = (hum * 0.5f + thump + ratchet) * 0.5f;
        }
        humClip = AudioClip.Create("ConveyorHum", n, 1, 44100, false);
        humClip.SetData(d, 0);
        return humClip;
    }

    static void AddHum(StartOfRound sor, Vector3 pos)
    {
        var a = new GameObject("Hum").AddComponent<AudioSource>();
        a.transform.SetParent(root.transform);
        a.transform.position = pos;
        a.clip = Hum();
        a.loop = true;
        a.spatialBlend = 1f;
        a.volume = 0.3f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = 2f;
        a.maxDistance = 16f;
        a.outputAudioMixerGroup = MixerGroup(sor);
        hums.Add(a);
    }

    public static void Tick(StartOfRound sor)
    {
        // The belt exists only once unlocked, on the CompanyBuilding level with that scene loaded,
        // and outside the ship phase.
        bool inPlay = sor.unlockablesList.unlockables.Exists(u => u.unlockableName == Plugin.UpgradeName && u.hasBeenUnlockedByPlayer)
            && sor.currentLevel != null && sor.currentLevel.sceneName == "CompanyBuilding" && !sor.inShipPhase
            && SceneManager.GetSceneByName("CompanyBuilding").isLoaded;
        if (!inPlay)
        {
            if (root) UnityEngine.Object.Destroy(root);
            // Leaving resets the belt to on and clears the saved flag, so the next landing saves
            // the ship transform afresh.
            on = true; shipSaved = false; return;
        }

        RegisterMessages();

        // Keep the ship's transform from the last time it landed, so the belt can be built while it isn't landed.
        if (sor.shipHasLanded && !shipSaved) { Plugin.LandedShip.Value = Floats(sor.elevatorTransform.localToWorldMatrix); shipSaved = true; }

        // Build fails only while no ship transform is known, and it is retried every tick until
        // one is.
        if (!root && !Build(sor)) return;

        // The hums follow the state before the early return below, so they stop as soon as the
        // belt is switched off.
        foreach (var h in hums)
            if (h && on != h.isPlaying) { if (on) h.Play(); else h.Stop(); }

        if (!on) return;

        // The bed texture repeats every 0.5 m along the strip (v = -dist / 0.5), so dividing by
        // 0.5 makes the stripes move at Speed; at Speed 1 the offset grows by 2 per second.
        foreach (var m in bedMats) m.SetTextureOffset("_BaseColorMap", m.GetTextureOffset("_BaseColorMap") + new Vector2(0f, Plugin.Speed.Value / 0.5f * Time.deltaTime));
        MoveItems(sor);
        MovePlayer(sor);
    }

    // The ship's scene transform: live if it's landed, otherwise the last one saved.
    static Matrix4x4? ShipMatrix(StartOfRound sor)
    {
        if (sor.shipHasLanded) return sor.elevatorTransform.localToWorldMatrix;
        var f = Plugin.LandedShip.Value.Split(',');
        // Anything other than 16 fields means there is no usable saved transform, and the belt
        // isn't built.
        if (f.Length != 16) return null;
        var m = new Matrix4x4();
        for (var i = 0; i < 16; i++)
            m[i] = float.Parse(f[i], System.Globalization.CultureInfo.InvariantCulture);
        return m;
    }

    /// <summary>
    /// "R" with the invariant culture writes each float so it parses back to the same value
    /// whatever the player's locale.
    /// </summary>
    static string Floats(Matrix4x4 m) => string.Join(",", Enumerable.Range(0, 16).Select(i => m[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture)));

    // The host owns the belt's on/off state and tells everyone when it changes.
    static void RegisterMessages()
    {
        var m = NetworkManager.Singleton?.CustomMessagingManager;
        // This registers again only when the messaging manager changes, so handlers are never
        // added twice to the same one.
        if (m == null || m == registeredFor) return;
        registeredFor = m;
        // Only the host acts on a toggle request, so the state is decided in one place.
        m.RegisterNamedMessageHandler("CompanyConveyor.Toggle", (_, _) => { if (NetworkManager.Singleton.IsServer) SetAndBroadcast(!on); });
        m.RegisterNamedMessageHandler("CompanyConveyor.State", (_, r) => { r.ReadValueSafe(out bool v); SetOn(v); });
    }

    // The switch's own use: the host flips it directly, anyone else asks the host.
    static void RequestToggle()
    {
        var net = NetworkManager.Singleton;
        if (net == null) return;
        if (net.IsServer) { SetAndBroadcast(!on); return; }
        using (var w = new FastBufferWriter(sizeof(byte), Allocator.Temp))
            net.CustomMessagingManager.SendNamedMessage("CompanyConveyor.Toggle", 0UL, w, NetworkDelivery.ReliableSequenced);
    }

    static void SetAndBroadcast(bool v)
    {
        SetOn(v);
        using (var w = new FastBufferWriter(sizeof(byte), Allocator.Temp))
        {
            w.WriteValueSafe(v);
            // ReliableSequenced keeps state messages in order, so quick toggles end on the same
            // state everywhere.
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll("CompanyConveyor.State", w, NetworkDelivery.ReliableSequenced);
        }
    }

    // Carries the local player along the belt.
    static void MovePlayer(StartOfRound sor)
    {
        var p = sor.localPlayerController;
        if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.inSpecialInteractAnimation || p.isClimbingLadder) return;
        var pos = p.transform.position;
        if (!FindSegment(pts, pos, 0.75f, out var seg, out _)) return;
        // The belt is level, so any point's height stands for the surface.
        if (Mathf.Abs(pos.y - pts[seg].y) > 0.3f) return; // must be on it, not just above or below it
        // Moving through the character controller keeps collisions; each client moves only its own
        // player.
        p.thisController.Move((pts[seg + 1] - pts[seg]).normalized * Plugin.Speed.Value * Time.deltaTime);
    }

    // The switch by the belt: a copy of an elevator (or ship lights) button panel, re-aimed at the belt.
    static void BuildSwitch(StartOfRound sor, Matrix4x4 ship)
    {
        var dF = Flat(pts[1] - pts[0]).normalized;

        var triggers = Resources.FindObjectsOfTypeAll<InteractTrigger>();
        static bool HasTarget<T>(InteractTrigger t) => Enumerable.Range(0, t.onInteract.GetPersistentEventCount()).Any(i => t.onInteract.GetPersistentTarget(i) is T);
        // A button wired to the mine elevator is preferred, with one wired to the ship lights as
        // fallback; FindObjectsOfTypeAll also finds inactive ones.
        var srcTrigger = triggers.FirstOrDefault(HasTarget<MineshaftElevatorController>) ?? triggers.FirstOrDefault(HasTarget<ShipLights>);
        var where = ship.MultiplyPoint3x4(SwitchLocal);
        var rot = Quaternion.LookRotation(-dF);
        // A post for the panel to sit on.
        var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        post.transform.SetParent(root.transform);
        // A unit cylinder is 2 tall, so a scale of 0.6 gives a 1.2 post centred at 0.6, with its
        // top 1.2 above the spot.
        post.transform.position = where + Vector3.up * 1.2f / 2f;
        post.transform.localScale = new Vector3(0.15f, 0.6f, 0.15f);
        post.GetComponent<Renderer>().sharedMaterial = NewMat(new Color(0.6f, 0.55f, 0.1f), null); // yellow

        // The post is placed before this check, so it stays even when no button is found.
        if (srcTrigger == null) { Debug.LogWarning("CompanyConveyor: no button found"); return; }
        var b = new PanelCopy();
        b.parts = FindPanelParts(srcTrigger);
        // The largest part is the panel's body.
        var body = b.parts.OrderByDescending(p => Vector3.Scale(p.GetComponent<MeshFilter>().sharedMesh.bounds.size, p.transform.lossyScale).magnitude).FirstOrDefault();
        if (body == null) { Debug.LogWarning("CompanyConveyor: elevator panel model not found"); return; }
        b.model = body.transform;
        b.modelScale = b.model.lossyScale;
        var pm = body.GetComponent<MeshFilter>().sharedMesh;
        var pe = Abs(Vector3.Scale(pm.bounds.size, b.modelScale));
        b.mid = Vector3.Scale(pm.bounds.center, b.modelScale);
        // The panel's thinnest axis (0 = x, 1 = y, 2 = z) is its depth.
        var od = pe.x <= pe.y && pe.x <= pe.z ? 0 : pe.y <= pe.z ? 1 : 2;
        // The button tells which face of the panel is its front.
        var src = b.parts.FirstOrDefault(p => p.name.ToLowerInvariant().Contains("button")) ?? srcTrigger.gameObject;
        var q = b.ModelLocal(src.transform); // `src`, in the model's own local space (scaled)
        var sd = q[od] >= b.mid[od] ? 1 : -1; // which face of the model `src` is on

        // The front face's normal and the model's up, in the model's own space.
        var F = Vector3.zero;
        F[od] = sd;
        var w = b.model.InverseTransformDirection(Vector3.up);
        w[od] = 0f;
        // If the panel lies flat, up projects to almost nothing, so another axis in the panel's
        // plane stands in.
        if (w.sqrMagnitude < 0.01f) w = od == 1 ? Vector3.forward : Vector3.up;

        b.anchor = new GameObject("Switch").transform; b.anchor.SetParent(root.transform);
        b.anchor.position = where + Vector3.up * 1.2f;
        // This undoes the model's own front and up, turns it to face back along the first segment,
        // then applies SwitchTurn.
        b.anchor.rotation = rot * Quaternion.Euler(0f, SwitchTurn, 0f) * Quaternion.Inverse(Quaternion.LookRotation(F, w.normalized));

        // The panel sits at the model's centre, so PanelYaw and PanelRoll turn it about its
        // middle; the clones are offset by -mid to match.
        b.panel = new GameObject("Panel").transform; b.panel.SetParent(b.anchor, false); b.panel.localPosition = b.mid;
        b.panel.localRotation = Quaternion.AngleAxis(PanelYaw, w.normalized) * Quaternion.AngleAxis(PanelRoll, F);

        clickSrc = b.anchor.gameObject.AddComponent<AudioSource>();
        clickSrc.spatialBlend = 1f;
        clickSrc.rolloffMode = AudioRolloffMode.Linear;
        clickSrc.minDistance = 1f;
        clickSrc.maxDistance = 12f;
        clickSrc.outputAudioMixerGroup = MixerGroup(sor);

        b.holder = new GameObject("holder");
        b.holder.SetActive(false); // clones start inactive, so nothing on them wakes before it's stripped
        // Only top-level parts are cloned, since a parent's clone already brings its children.
        foreach (var pp in b.parts.Where(b.IsTopLevel))
        {
            b.Clone(pp, false);
        }
        var clickZone = b.Clone(srcTrigger.gameObject, true);
        b.black = NewMat(new Color(0.02f, 0.02f, 0.02f), null);

        // A dark backing box around the panel: a back face and four sides.
        var size = pe + Vector3.one * 2f * 0.03f;
        // The box is the panel's depth plus 0.12 deep, with 0.03 of margin each way on the other
        // axes.
        size[od] = pe[od] + 0.12f;
        var center = b.mid;
        // The box starts at the panel's back face and reaches 0.12 past its front, so the panel
        // sits recessed in it.
        center[od] = b.mid[od] - sd * pe[od] / 2f + sd * size[od] / 2f;
        var ds = size + Vector3.one * 2f * 0.02f;
        var backCenter = center;
        // Each face is 0.02 thick and centred 0.01 outside the box, so its inner side lies on the
        // box edge.
        backCenter[od] -= sd * (size[od] / 2f + 0.01f);
        var back = ds; back[od] = 0.02f;
        b.DarkFace(backCenter, back);
        for (var j = 0; j < 3; j++)
            if (j != od)
                foreach (var e in new[] { -1, 1 })
                {
                    var c = center; c[j] += e * (size[j] / 2f + 0.01f);
                    var s = ds; s[j] = 0.02f; s[od] = size[od];
                    b.DarkFace(c, s);
                }

        // Where everything really ended up, whatever the clone's own pivot to each piece turned out to be.
        var all = b.anchor.GetComponentsInChildren<Renderer>();
        // The five dark faces always exist, so this array is never empty.
        var bw = all[0].bounds;
        foreach (var rr in all) bw.Encapsulate(rr.bounds);
        // This centres the finished switch over the spot and puts its lowest point on top of the
        // 1.2 post.
        b.anchor.position += new Vector3(where.x - bw.center.x, where.y + 1.2f - bw.min.y, where.z - bw.center.z);

        // The clone's trigger now only flips the belt.
        var trig = clickZone.GetComponent<InteractTrigger>();
        // Every old event is replaced, so the clone no longer does what the source button did.
        trig.onInteract = new InteractEvent(); trig.onInteractEarly = new InteractEvent();
        trig.onInteractEarlyOtherClients = new InteractEvent(); trig.onStopInteract = new InteractEvent();
        trig.onCancelAnimation = new InteractEvent();
        trig.onInteract.AddListener(_ => RequestToggle());
        // The part of the source hover tip from " :" on is kept, if it has one.
        int keep = srcTrigger.hoverTip.IndexOf(" :");
        trig.hoverTip = "Switch conveyor belt" + (keep >= 0 ? srcTrigger.hoverTip.Substring(keep) : ""); trig.interactable = true; trig.holdInteraction = false;
        // The clones were moved off the holder, so only the empty holder goes.
        UnityEngine.Object.Destroy(b.holder);
    }

    static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

    // Small meshes under the trigger's root that sit close to it, outside the trigger itself: the panel's model parts.
    static List<GameObject> FindPanelParts(InteractTrigger trig)
    {
        var origin = trig.transform.position;
        return trig.transform.root.GetComponentsInChildren<MeshFilter>(true)
            .Where(m => m.sharedMesh != null && m.GetComponent<MeshRenderer>() != null && !m.transform.IsChildOf(trig.transform))
            .Select(m => (m, size: Vector3.Scale(m.sharedMesh.bounds.size, m.transform.lossyScale).magnitude, dist: Vector3.Distance(m.transform.position, origin)))
            .Where(c => c.size < 1f && c.dist < 0.6f) // small and close by
            .Select(c => c.m.gameObject).ToList();
    }

    static bool Build(StartOfRound sor)
    {
        var ship = ShipMatrix(sor);
        if (ship == null) return false;
        pts = PathLocal.Select(p => ship.Value.MultiplyPoint3x4(p) + Vector3.up * Raise).ToArray();
        // Level the belt at the height of its first point.
        for (var i = 1; i < pts.Length; i++) pts[i].y = pts[0].y;
        root = new GameObject("CompanyConveyor");
        bedMats.Clear(); hums.Clear();

        var railMat = NewMat(new Color(0.15f, 0.15f, 0.15f), null);
        var bedTex = new Texture2D(1, 2) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
        bedTex.SetPixels(new[] { new Color(0.12f, 0.12f, 0.12f), new Color(0.3f, 0.3f, 0.3f) });
        bedTex.Apply();

        // The bed starts half a belt width before the first point.
        var path = (Vector3[])pts.Clone();
        path[0] = path[0] - (pts[1] - pts[0]).normalized * Width / 2f;

        var bedMat = NewMat(Color.white, bedTex);
        bedMats.Add(bedMat);
        // The bed's top is at path height and it is 0.1 thick; the rails are 0.05 wide at ±0.75
        // and rise 0.2 above it.
        Strip(path, bedMat, 0f, Width / 2, -BedThick, 0f);

        foreach (var side in new[] { -1, 1 })
            Strip(pts, railMat, side * Width / 2, 0.025f, -BedThick, RailHeight);

        for (var i = 0; i < pts.Length - 1; i++)
        {
            var a = pts[i];
            var b = pts[i + 1];
            var len = Vector3.Distance(a, b);
            var side = Quaternion.LookRotation(b - a) * Vector3.right;
            var last = i == pts.Length - 2;
            AddHum(sor, (a + b) / 2f);
            // Legs start 0.3 in and repeat every 1.5, at ±0.6 from the centre; an 8 m segment gets
            // pairs at 0.3, 1.8 … 7.8, six in all.
            for (float x = 0.3f; x < len; x += LegSpacing)
                foreach (var s in new[] { -1, 1 })
                    Leg(railMat, a + (b - a) * (x / len) + side * s * Width * 0.4f);
            // The last segment also gets a pair at its far end.
            if (last)
                foreach (var s in new[] { -1, 1 })
                    Leg(railMat, b + side * s * Width * 0.4f - (b - a).normalized * BedThick); // under the casing, not beside it
        }
        BuildSwitch(sor, ship.Value);
        return true;
    }

    // A leg from under the bed down to whatever is below it, found by a raycast.
    static void Leg(Material mat, Vector3 top)
    {
        top += Vector3.down * BedThick;
        // The ray reaches down up to 5 m from just under the bed; if nothing is hit, the leg is
        // 0.2 long.
        var down = Physics.Raycast(top + Vector3.down * 0.01f, Vector3.down, out var hit, 5f) ? hit.distance + 0.01f : 0.2f;
        UnityEngine.Object.Destroy(Cube(mat, top + Vector3.down * down / 2, Quaternion.identity, new Vector3(0.06f, down, 0.06f)).GetComponent<Collider>());
    }

    // A box-section strip along `path`, `offset` to the side and `half` wide each way, from `bottom` to `top` above the path.
    static void Strip(Vector3[] path, Material mat, float offset, float half, float bottom, float top)
    {
        var count = path.Length;
        var l = new Vector3[count];
        var r = new Vector3[count];
        var dist = new float[count];
        for (var i = 0; i < count; i++)
        {
            var incoming = i > 0 ? Side(path[i] - path[i - 1]) : Side(path[1] - path[0]);
            var outgoing = i < count - 1 ? Side(path[i + 1] - path[i]) : incoming;
            // Miter the corners so the strip keeps its width around bends.
            var mid = (incoming + outgoing).normalized;
            // Dividing by the cosine lengthens the offset at bends; at a 90° corner it is 1/cos
            // 45° ≈ 1.41 times.
            mid /= Vector3.Dot(mid, incoming);
            l[i] = path[i] + mid * (offset - half);
            r[i] = path[i] + mid * (offset + half);
            if (i > 0) dist[i] = dist[i - 1] + Vector3.Distance(path[i], path[i - 1]);
        }
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();

        // u runs across the strip, v along it.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float va = 0f, float vb = 0f, float vc = 0f, float vd = 0f)
        {
            var o = verts.Count;
            verts.AddRange(new[] { a, b, c, d });
            uvs.AddRange(new[] { new Vector2(0, va), new Vector2(0, vb), new Vector2(1, vc), new Vector2(1, vd) });
            tris.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
        }

        var upV = Vector3.up * top;
        var down = Vector3.up * bottom;
        for (var i = 0; i < count - 1; i++)
        {
            var n = i + 1;
            // Only the top face gets v coordinates, one unit per 0.5 m and negative, so the
            // growing offset in Tick moves the stripes forward.
            var v0 = -dist[i] / 0.5f;
            var v1 = -dist[n] / 0.5f;
            Quad(l[i] + upV, l[n] + upV, r[n] + upV, r[i] + upV, v0, v1, v1, v0);
            Quad(r[i] + down, r[n] + down, l[n] + down, l[i] + down);
            Quad(r[i] + down, r[i] + upV, r[n] + upV, r[n] + down);
            Quad(l[n] + down, l[n] + upV, l[i] + upV, l[i] + down);
        }
        // End caps close the strip at both ends.
        Quad(l[0] + down, l[0] + upV, r[0] + upV, r[0] + down);
        Quad(r[count - 1] + down, r[count - 1] + upV, l[count - 1] + upV, l[count - 1] + down);

        var mesh = new Mesh();
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        var go = new GameObject("Strip");
        go.transform.SetParent(root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
    }

    /// <summary>
    /// This is the horizontal perpendicular to the right of dir.
    /// </summary>
    static Vector3 Side(Vector3 dir) => Vector3.Cross(Vector3.up, Flat(dir)).normalized;

    static GameObject Cube(Material mat, Vector3 pos, Quaternion rot, Vector3 scale)
    {
        var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
        o.transform.SetParent(root.transform);
        o.transform.SetPositionAndRotation(pos, rot);
        o.transform.localScale = scale;
        o.GetComponent<Renderer>().sharedMaterial = mat;
        return o;
    }

    static Material NewMat(Color color, Texture tex)
    {
        var hdrp = Shader.Find("HDRP/Lit");
        // When HDRP/Lit can't be found, a copy of some scene material is used instead.
        var m = hdrp != null ? new Material(hdrp) : new Material(UnityEngine.Object.FindObjectOfType<MeshRenderer>().sharedMaterial);
        m.SetColor("_BaseColor", color);
        m.SetTexture("_BaseColorMap", tex);
        return m;
    }

    static void MoveItems(StartOfRound sor)
    {
        // The scene is searched at most once a second; items held or destroyed in between are
        // dropped by the checks below.
        if (Time.time > nextScan) { items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>(); nextScan = Time.time + 1f; }
        var step = Plugin.Speed.Value * Time.deltaTime;
        foreach (var obj in items)
        {
            // Items still falling (fallTime under 1) are left to finish their fall first.
            if (!obj || obj.isHeld || obj.isHeldByEnemy || obj.isPocketed || obj.fallTime < 1f) continue;
            var pos = obj.transform.position;
            if (!FindSegment(pts, pos, 0.85f, out var seg, out var t)) continue;
            var a = pts[seg];
            var b = pts[seg + 1];
            var dir = (b - a).normalized;
            var side = Flat(pos - (a + (b - a) * t)); // sideways offset from the belt's centre line, pulled back in
            // Each frame the item is pulled back by Min(1, 3·dt) of its sideways offset; at 60 fps
            // that is about 5%.
            var next = pos + dir * step - side * Mathf.Min(1f, 3f * Time.deltaTime);
            var nextT = Vector3.Dot(Flat(next - a), Flat(b - a)) / Flat(b - a).sqrMagnitude;
            // An item leaves the belt only past the end of the last segment; the end of an earlier
            // segment just hands it on to the next one.
            if (seg == pts.Length - 2 && nextT > 1f)
            {
                obj.transform.position = b + dir * 1.05f + Vector3.up * 0.2f; // past the casing's own end
                obj.FallToGround();
                continue;
            }
            // The height follows the bed plus the item's own vertical offset, so items ride on the
            // surface.
            next.y = Mathf.Lerp(a.y, b.y, Mathf.Clamp01(nextT)) + obj.itemProperties.verticalOffset;
            obj.transform.position = next;
            if (obj.transform.parent != null)
            {
                // Keep its fall target where it now is, in its parent's space.
                obj.startFallingPosition = obj.targetFloorPosition = obj.transform.parent.InverseTransformPoint(next);
            }
        }
    }

    /// <summary>
    /// Finds the last segment of <paramref name="path"/> whose span <paramref name="p"/> is on, within
    /// <paramref name="halfWidth"/> to the side and from a little below to a little above its surface.
    /// </summary>
    internal static bool FindSegment(Vector3[] path, Vector3 p, float halfWidth, out int seg, out float t)
    {
        // Scanning from the last segment back means that where two segments overlap at a corner,
        // the later one wins, so things keep moving forward past the bend.
        for (seg = path.Length - 2; seg >= 0; seg--)
        {
            var a = path[seg];
            var d = Flat(path[seg + 1] - a);
            var l = d.magnitude;
            // The span is stretched by halfWidth at each end, in units of t; a 10 m segment with
            // halfWidth 0.75 accepts t from -0.075 to 1.075.
            var over = halfWidth / l;
            t = Vector3.Dot(Flat(p - a), d) / (l * l);
            if (t < -over || t > 1f + over) continue;
            if (Flat(p - (a + (path[seg + 1] - a) * t)).magnitude > halfWidth) continue;
            var surface = Mathf.Lerp(a.y, path[seg + 1].y, Mathf.Clamp01(t));
            // The window runs from 0.3 below the surface to 1.2 above it, so both a standing
            // player and an item resting on the bed count.
            if (p.y < surface - 0.3f || p.y > surface + 1.2f) continue;
            return true;
        }
        t = 0f;
        return false;
    }

    static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
}
