using BoneLib;
using UnityEngine;

namespace BackFlip;

/// <summary>
/// Sound for the flip, synthesized at runtime.
///
/// Wind is brown-ish noise (a leaky random walk) through a one-pole low-pass, made once and
/// looped; its volume and pitch follow the spin.
///
/// Thuds are low-passed noise plus a low sine under a short decaying envelope.
/// </summary>
internal class FlipAudio
{
    const int Rate = 44100;
    AudioClip _wind, _thud;
    AudioSource _windSrc, _fxSrc;
    float _windLevel;

    void Ensure()
    {
        if (_wind == null) _wind = MakeWind();
        if (_thud == null) _thud = MakeThud();
        // The clips survive Reset; only the sources are rebuilt.
        if (_windSrc != null && _fxSrc != null) return;

        Transform head = Player.ControllerRig != null ? Player.ControllerRig.headset : null;
        // Without a headset the sources stay null, and both callers return early.
        if (head == null) return;

        var go = new GameObject("BackFlipAudio");
        go.transform.SetParent(head, false);
        _windSrc = go.AddComponent<AudioSource>();
        _windSrc.clip = _wind;
        _windSrc.loop = true;
        _windSrc.spatialBlend = 0f;     // 2D: the source rides on the headset
        _windSrc.volume = 0f;
        _windSrc.playOnAwake = false;

        _fxSrc = go.AddComponent<AudioSource>();
        _fxSrc.spatialBlend = 0f;
        _fxSrc.playOnAwake = false;
    }

    /// <summary>
    /// This drops only the references; the next Ensure builds a new object on the current headset.
    /// </summary>
    public void Reset() { _windSrc = null; _fxSrc = null; _windLevel = 0f; }

    public void UpdateWind(float spin01, float dt, float master)
    {
        Ensure();
        if (_windSrc == null) return;
        float target = Mathf.Clamp01(spin01) * master;
        // Fast in, slower out.
        _windLevel = Mathf.MoveTowards(_windLevel, target, dt * (target > _windLevel ? 6f : 2.5f));
        _windSrc.volume = _windLevel * 0.55f;
        // Pitch runs from 0.75 at rest to 1.35 at full spin.
        _windSrc.pitch = 0.75f + 0.6f * Mathf.Clamp01(spin01);
        if (_windLevel > 0.001f) { if (!_windSrc.isPlaying) _windSrc.Play(); }
        else if (_windSrc.isPlaying) _windSrc.Stop();
    }

    public void Thud(float strength01, float master)
    {
        Ensure();
        if (_fxSrc == null || master <= 0f) return;
        // Random pitch between 0.9 and 1.1 so repeated landings don't sound identical.
        _fxSrc.pitch = 0.90f + UnityEngine.Random.value * 0.2f;
        _fxSrc.PlayOneShot(_thud, Mathf.Lerp(0.25f, 0.9f, Mathf.Clamp01(strength01)) * master);
    }

    // ------------------------------------------------------------------ synthesis

    /// <summary>
    /// Wind has no single pitch: make it once, loop it. The extra tail is crossfaded into the
    /// start so the loop point doesn't click.
    /// </summary>
    static AudioClip MakeWind()
    {
        // A 2 s loop at 44.1 kHz is 88,200 samples.
        int n = Rate * 2;
        int tail = Rate / 10;  // 100 ms crossfade at the loop point
        float[] raw = new float[n + tail];
        // A fixed seed makes the same clip on every run.
        System.Random rng = new System.Random(1234);
        float walk = 0f, low = 0f;
        for (int i = 0; i < raw.Length; i++)
        {
            // The 0.998 leak keeps the walk drifting back toward zero.
            walk = Mathf.Clamp(walk + ((float)rng.NextDouble() * 2f - 1f) * 0.06f, -1f, 1f) * 0.998f;
            low += (walk - low) * 0.20f;   // ~1.4 kHz
            raw[i] = low;
        }
        float peak = 0.0001f;
        for (int i = 0; i < raw.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(raw[i]));

        float[] s = new float[n];
        for (int i = 0; i < n; i++)
        {
            float v = raw[i];
            // At i = 0 the value is raw[n], which directly follows raw[n−1], the last looped
            // sample, so the wrap is continuous.
            if (i < tail) v = Mathf.Lerp(raw[n + i], v, i / (float)tail);
            // The 0.0001 floor on peak avoids dividing by zero.
            s[i] = v / peak * 0.8f;
        }
        return ToClip("BackFlipWind", s);
    }

    static AudioClip MakeThud()
    {
        int n = Rate / 4;
        float[] s = new float[n];
        System.Random rng = new System.Random(99);
        float low = 0f, noise = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // 4 ms attack then exp(-t·22): a hard contact, not a pad
            float env = Mathf.Min(1f, t / 0.004f) * Mathf.Exp(-t * 22f);
            // Thump: noise through a two-stage low-pass, plus a soft 70 Hz sine.
            float nz = (float)rng.NextDouble() * 2f - 1f;
            low += (nz - low) * 0.08f;
            noise += (low - noise) * 0.08f;
            float body = Mathf.Sin(70f * 2f * Mathf.PI * t) * 0.5f;
            s[i] = (noise * 6f + body) * env;
        }
        float peak = 0.0001f;
        for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(s[i]));
        for (int i = 0; i < n; i++) s[i] = s[i] / peak * 0.9f;
        return ToClip("BackFlipThud", s);
    }

    static AudioClip ToClip(string name, float[] samples)
    {
        var clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
        // SetData takes an Il2Cpp array, not a managed float[].
        clip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(samples), 0);
        // The clips are cached for the whole session, so they must not be unloaded as unused.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }
}
