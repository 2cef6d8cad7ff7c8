namespace BackFlip;

/// <summary>The shape of the turn over a flip.</summary>
internal static class FlipMath
{
    /// <summary>Flip progress 0..1 to the turned fraction 0..1, easing in and out (smoothstep).</summary>
    public static float Curve(float t) => t * t * (3f - 2f * t);

    /// <summary>d Curve / dt.</summary>
    public static float CurveRate(float t) => 6f * t * (1f - t);
}
