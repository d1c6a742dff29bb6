/*
 * Maps a normalized time to a sprite. Looping time wraps to its fraction and other time is clamped
 * to 0..1; then the last sprite starting at or before it wins. With Starts {0, 0.5}, a looping
 * time of 1.7 gives sprite 1.
 */
using UnityEngine;

namespace RareKnightBELBENOR;

internal sealed class SpriteAnim
{
    public string Name;
    public bool Loop;
    public float Length;
    public float[] Starts;      // normalized start time of each sprite
    public Sprite[] Sprites;

    public Sprite Sample(float normalizedTime)
    {
        float t = Loop ? normalizedTime - Mathf.Floor(normalizedTime) : Mathf.Clamp01(normalizedTime);
        int i = Sprites.Length - 1;
        while (i > 0 && Starts[i] > t) i--;
        return Sprites[i];
    }
}
