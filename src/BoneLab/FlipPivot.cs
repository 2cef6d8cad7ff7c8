namespace BackFlip;

/// <summary>Where the flip turns around.</summary>
public enum FlipPivot
{
    Hips,
    Head,
    Feet
}
