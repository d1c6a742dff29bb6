/*
 * Loads, plays and recycles sprite-sheet overlay effects. FxLibrary.Load cuts each stage's sheet
 * into FxAnim entries keyed "stage/name", then has FxCues parse fx_cues.txt into cue lists per
 * stage and animation. Fx.Spawn looks up an animation, takes a pooled FxInstance under a
 * persistent root, places it from canvas-pixel offsets and starts it. FxInstance advances frames
 * in Update and hands itself to Fx.Release when its life runs out. Load has to run before Spawn or
 * FxCues.For, because both read tables that start empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RareKnightBELBENOR;

/// <summary>
/// Frame durations 0.1, 0.1 and 0.2 give Ends {0.1, 0.2, 0.4} and Length 0.4.
/// </summary>
internal sealed class FxAnim
{
    public string Name;
    public Sprite[] Frames;
    public float[] Ends;    // cumulative frame ends; the last one is the total length
    public float Length;

    public Sprite At(float t, bool loop)
    {
        // Looping wraps time into [0, Length); without looping, time is not clamped and anything
        // past the last end stays on the final frame.
        if (loop && Length > 0f) t %= Length;
        // Linear scan for the first frame whose end lies after t: with Ends {0.1, 0.2, 0.4}, t =
        // 0.15 passes 0.1 and stops at index 1.
        int i = 0;
        while (i < Ends.Length - 1 && t >= Ends[i]) i++;
        return Frames[i];
    }
}

// Animated visual effects cut from per-stage sheets. Each fx_<n>.txt describes the
// strips on fx_<n>.png:
//   fx <name> <pivotX> <pivotY> <pixelsPerUnit>   // starts an animation
//   f <sx> <sy> <fw> <fh> <length>                // adds one frame
internal static class FxLibrary
{
    /// <summary>
    /// Entries go into the shared Anims table by key, so calling Load again replaces same-named
    /// animations and keeps the rest.
    /// </summary>
    public static void Load()
    {
        foreach (var s in SkullDef.Stages)
        {
            var tex = ModAssets.LoadTexture("fx_" + s.Stage + ".png");
            string name = null;
            // Per-animation settings that hold for every f line until the next fx line replaces
            // them.
            float pivotX = 0f, pivotY = 0f, ppu = 32f;
            var frames = new List<Sprite>();
            var ends = new List<float>();
            float total = 0f;

            // Stores the animation collected so far. It is called at each new fx line and once
            // after the loop so the last animation in the file is kept; an animation with no
            // frames is dropped.
            void Flush()
            {
                if (name != null && frames.Count > 0)
                {
                    Anims[s.Stage + "/" + name] =
                        new FxAnim { Name = name, Frames = frames.ToArray(), Ends = ends.ToArray(), Length = total };
                }
            }

            foreach (var raw in ModAssets.LoadText("fx_" + s.Stage + ".txt").Split('\n'))
            {
                var t = raw.Trim().Split(' ');
                // Blank lines trim and split to a single empty token, so they are skipped here.
                if (t.Length < 2) continue;
                // Closing the previous animation before starting fresh lists keeps frames of one
                // animation from leaking into the next.
                if (t[0] == "fx") { Flush(); name = t[1]; pivotX = ModAssets.ParseFloat(t[2]); pivotY = ModAssets.ParseFloat(t[3]); ppu = ModAssets.ParseFloat(t[4]);
                                    frames = new List<Sprite>(); ends = new List<float>(); total = 0f; }
                else if (t[0] == "f" && name != null)
                {
                    int fw = ModAssets.ParseInt(t[3]), fh = ModAssets.ParseInt(t[4]);
                    // The pivot is given in pixels and divided by the frame size: pivot 16,8 on a
                    // 32x16 frame becomes (0.5, 0.5).
                    frames.Add(ModAssets.MakeSprite(tex, ModAssets.ParseInt(t[1]), ModAssets.ParseInt(t[2]), fw, fh,
                        new Vector2(pivotX / fw, pivotY / fh), ppu,
                        "KJBfx" + s.Stage + "_" + name + "_" + frames.Count));
                    // The last field is this frame's duration; the running total becomes its end
                    // time.
                    total += ModAssets.ParseFloat(t[5]);
                    ends.Add(total);
                }
            }
            Flush();
        }
        // Cue effect names are not checked against Anims here; an unknown name only makes Spawn
        // return without drawing.
        FxCues.Load(ModAssets.LoadText("fx_cues.txt"));
        Plugin.Log.LogInfo("Effects: " + Anims.Count + " animations, " + FxCues.Count + " cues.");
    }

    public static FxAnim Get(int stage, string name)
    {
        // Null for an unknown stage/name pair, which Spawn treats as nothing to play.
        return Anims.TryGetValue(stage + "/" + name, out var a) ? a : null;
    }

    private static readonly Dictionary<string, FxAnim> Anims = new Dictionary<string, FxAnim>();
}

// One running instance. Logic stays in Update rather than a coroutine so the object
// can be returned to the pool from anywhere without leaving work behind.
internal sealed class FxInstance : MonoBehaviour
{
    /// <summary>
    /// Set by Fx.Take right after AddComponent; Play and Update rely on it.
    /// </summary>
    internal SpriteRenderer Renderer;
    private FxAnim _anim;
    private float _t;
    private float _life;
    private bool _loop;
    private Vector3 _velocity;

    public void Play(FxAnim anim, float life, bool loop, Vector3 velocity)
    {
        _anim = anim;
        // A life of zero or less means play once for the animation's own length.
        _life = life > 0f ? life : anim.Length;
        _loop = loop;
        _velocity = velocity;
        _t = 0f;
        // Clears the fade-out tint left by an earlier use of this pooled instance.
        Renderer.color = Color.white;
        Renderer.sprite = anim.At(0f, loop);

        // Draw the frames with the game's additive effect material.
        var add = GameResources.MaterialResource.effect_linearDodge;
        // Assigned only when different; if the game's material is null the renderer keeps its
        // current one.
        if (add != null && Renderer.sharedMaterial != add) Renderer.sharedMaterial = add;
    }

    private void Update()
    {
        if (_anim == null) return;
        float dt = Time.deltaTime;
        _t += dt;
        if (_velocity != Vector3.zero) transform.position += _velocity * dt;
        // Release deactivates this object, so Update stops until the pool hands it out again.
        if (_t >= _life)
        {
            Fx.Release(this);
            return;
        }
        Renderer.sprite = _anim.At(_t, _loop);

        // Looping effects fade out over a short window at the end of their life,
        // so removing them never visibly pops.
        float remaining = _life - _t;
        // Over the last 0.08 s the tint falls linearly to zero: with 0.04 s left, every channel is
        // 0.5.
        if (_loop && remaining < 0.08f)
        {
            float a = remaining / 0.08f;
            Renderer.color = new Color(a, a, a, a);
        }
    }
}

// Spawns and recycles overlay effects. Instances are parented to one persistent
// DontDestroyOnLoad anchor rather than to skull or hand transforms, so they and the
// pool survive scene changes.
internal static class Fx
{
    /// <summary>
    /// Created by the first Take that finds no reusable instance, and created again if it was
    /// destroyed.
    /// </summary>
    private static GameObject _root;
    /// <summary>
    /// Inactive instances waiting for reuse; entries whose objects were destroyed are skipped by
    /// Take.
    /// </summary>
    private static readonly Stack<FxInstance> Pool = new Stack<FxInstance>();

    // One-shot effect keyed by canvas coordinates: dx/dy are pixels, x = character's
    // right, y = up, measured from the origin at 32 px per unit. The cue's offsets,
    // scale, speed and distance are multiplied by the given size.
    public static void Spawn(int stage, FxCue c, Vector3 origin, int facing, float size)
    {
        // Rotation and FlipY pass through unscaled; a cue with Dx 10 spawned at size 2 lands 20
        // canvas pixels ahead.
        Spawn(stage, c.Fx, origin, facing, c.Dx * size, c.Dy * size, c.Scale * size,
              c.Rot, c.Speed * size, c.Dist * size, c.FlipY);
    }

    public static void Spawn(int stage, string name, Vector3 origin, int facing, float dx, float dy,
                             float scale = 1f, float rot = 0f, float speed = 0f, float distance = 0f,
                             bool flipY = false)
    {
        // The ExtraEffects setting switches every spawn off at once.
        if (!Plugin.ExtraEffects.Value) return;
        var anim = FxLibrary.Get(stage, name);
        if (anim == null) return;

        var fx = Take();
        if (fx == null) return;
        var t = fx.transform;
        // Pixel offsets become world units at 32 px per unit, with x mirrored by facing: dx 16 at
        // facing -1 is half a unit to the left.
        t.position = origin + new Vector3(dx * facing, dy, 0f) / 32f;
        // A negative x scale mirrors the sprite for a character facing left.
        t.localScale = new Vector3(facing * scale, (flipY ? -1f : 1f) * scale, 1f);
        t.rotation = Quaternion.Euler(0f, 0f, rot * facing);   // mirrors with facing

        // An effect with a speed and a travel distance moves along its own angle, loops
        // meanwhile and retires once it has covered the distance.
        Vector3 velocity = Vector3.zero;
        float life = 0f;
        bool loop = false;
        if (speed > 0f && distance > 0f)
        {
            // Travel uses the same mirrored angle as the rotation, so rot 0 at facing -1 moves
            // left. Speed 10 and distance 5 give a life of 0.5 s.
            float rad = rot * Mathf.Deg2Rad;
            velocity = new Vector3(Mathf.Cos(rad) * facing, Mathf.Sin(rad), 0f) * speed;
            life = distance / speed;
            loop = true;
        }

        // A pooled instance is inactive, so it must be activated for its Update to run again.
        fx.gameObject.SetActive(true);
        fx.Play(anim, life, loop, velocity);
    }

    private static FxInstance Take()
    {
        // Unity's null check drops pooled instances whose objects were destroyed after release.
        while (Pool.Count > 0)
        {
            var reused = Pool.Pop();
            if (reused != null) return reused;
        }

        if (_root == null)
        {
            _root = new GameObject("RareKnightBELBENOR_Fx");
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }
        var go = new GameObject("BELBENOR_Fx");
        go.transform.SetParent(_root.transform, false);
        var sr = go.AddComponent<SpriteRenderer>();

        // Fixed layer and order for every effect, set once when the instance is created.
        sr.sortingLayerName = "Effect";
        sr.sortingOrder = 60;
        var fx = go.AddComponent<FxInstance>();
        fx.Renderer = sr;
        return fx;
    }

    internal static void Release(FxInstance fx)
    {
        // A destroyed instance compares equal to null and is not pushed.
        if (fx == null) return;
        fx.gameObject.SetActive(false);
        Pool.Push(fx);
    }
}

// One-shot effect fired at a given moment of a named animation.
internal struct FxCue
{
    public float T;
    public string Fx;
    public float Dx, Dy;    // canvas pixels, x = character's right, y = up
    public float Scale;
    /// <summary>
    /// Degrees, mirrored by facing in Spawn; for moving cues it is also the direction of travel.
    /// </summary>
    public float Rot;
    /// <summary>
    /// Speed and Dist are used as world units per second and world units, not canvas pixels; a cue
    /// moves only when both are above zero.
    /// </summary>
    public float Speed;
    public float Dist;
    public bool FlipY;      // flip the effect vertically too

    public FxCue(float t, string fx, float dx, float dy, float scale = 1f,
                 float rot = 0f, float speed = 0f, float dist = 0f,
                 bool flipY = false)
    {
        T = t; Fx = fx; Dx = dx; Dy = dy; Scale = scale;
        Rot = rot; Speed = speed; Dist = dist; FlipY = flipY;
    }
}

internal static class FxCues
{
    // "stage/animation" -> cues. Built once from fx_cues.txt, one cue per line:
    //   animation stages time effect dx dy scale rotation speed distance flipY
    // where stages lists the digit of every stage the cue applies to.
    public static int Count { get; private set; }

    /// <summary>
    /// The live table is replaced only after every line has been parsed.
    /// </summary>
    public static void Load(string text)
    {
        var table = new Dictionary<string, List<FxCue>>();
        int parsed = 0;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines and lines starting with # are ignored.
            if (line.Length == 0 || line[0] == '#') continue;
            // A null separator with RemoveEmptyEntries splits on any whitespace, so runs of spaces
            // or tabs count as one gap.
            var t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than 11 fields are dropped without a warning.
            if (t.Length < 11) continue;
            FxCue c;
            try
            {
                // flipY counts as true only when the field is exactly "1".
                c = new FxCue(
                    ModAssets.ParseFloat(t[2]), t[3], ModAssets.ParseFloat(t[4]), ModAssets.ParseFloat(t[5]),
                    ModAssets.ParseFloat(t[6]), ModAssets.ParseFloat(t[7]), ModAssets.ParseFloat(t[8]), ModAssets.ParseFloat(t[9]),
                    t[10] == "1");
            }
            catch (FormatException)
            {
                Plugin.Log.LogWarning("fx_cues.txt: skipped bad line: " + line);
                continue;
            }
            // Each character of the stages field files the same cue under its own key: "23" with
            // animation slash fills "2/slash" and "3/slash". For builds keys from an int, so only
            // digit characters can ever match.
            foreach (char code in t[1])
            {
                string key = code + "/" + t[0];
                if (!table.TryGetValue(key, out var list)) table[key] = list = new List<FxCue>();
                list.Add(c);
            }
            // Counts lines, not keys, so a cue shared by three stages counts once.
            parsed++;
        }
        Table.Clear();
        foreach (var kv in table) Table[kv.Key] = kv.Value.ToArray();
        Count = parsed;
    }

    public static FxCue[] For(int stage, string anim)
    {
        // Returns the shared empty array instead of null, so callers can loop over the result
        // directly.
        if (anim == null || !Table.TryGetValue(stage + "/" + anim, out var cues)) return None;
        return cues;
    }

    private static readonly Dictionary<string, FxCue[]> Table = new Dictionary<string, FxCue[]>();
    private static readonly FxCue[] None = new FxCue[0];
}
