/*
 * Draws this skull's own frames on the character and fires its effect cues. Each LateUpdate, after
 * the game's Animator has moved on, it reads the clip being played and its normalized time, shows
 * the sprite of this stage's anim of that name (leaving the game's sprite when there is none), and
 * spawns each cue of that anim whose time was passed since the last frame: once per pass, again
 * after a loop or a change of clip.
 */
using UnityEngine;

namespace RareKnightBELBENOR;

internal sealed class SkullAnimator : MonoBehaviour
{
    public int stage;

    private Animator _animator;
    private SpriteRenderer _renderer;
    private string _clip;
    private float _last;

    private void LateUpdate()
    {
        // Found here rather than in Awake: templates are built under an inactive holder, where
        // Awake never runs, and the live copies carry the fields over from them.
        if (_animator == null)
        {
            _animator = GetComponent<Animator>();
            _renderer = GetComponent<SpriteRenderer>();
            if (_animator == null) return;
        }
        AnimatorClipInfo[] clips = _animator.GetCurrentAnimatorClipInfo(0);
        if (clips.Length == 0 || clips[0].clip == null) return;
        string clip = clips[0].clip.name;
        AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo(0);
        float t = state.normalizedTime;

        SpriteAnim anim = ModAssets.Anim(stage, clip);
        if (anim != null && _renderer != null) _renderer.sprite = anim.Sample(t);

        // A new clip, or the same one started over, counts its passes from zero again.
        float from = clip == _clip && t >= _last ? _last : 0f;
        _clip = clip;
        _last = t;

        FxCue[] cues = FxCues.For(stage, clip);
        if (cues.Length == 0) return;
        Vector3 scale = transform.lossyScale;
        int facing = scale.x < 0f ? -1 : 1;
        float size = Mathf.Abs(scale.y);
        // Cue times are fractions of one pass; a looping state adds one whole pass per loop, and
        // a clip that doesn't loop has only its first.
        int lastPass = state.loop ? Mathf.FloorToInt(t) : 0;
        for (int pass = state.loop ? Mathf.FloorToInt(from) : 0; pass <= lastPass; pass++)
            foreach (FxCue cue in cues)
                if (from <= pass + cue.T && pass + cue.T < t) Fx.Spawn(stage, cue, transform.position, facing, size);
    }
}
