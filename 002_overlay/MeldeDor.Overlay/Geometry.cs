namespace MeldeDor.Overlay;

/// <summary>A rectangle in device pixels, left/top inclusive, right/bottom
/// exclusive.</summary>
public struct Rect
{
    public int Left, Top, Right, Bottom;
    public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

    /// <summary>
    /// Exclusive right edge means no +1: Left 2, Right 5 gives width 3.
    /// </summary>
    public int Width => Right - Left;
    public int Height => Bottom - Top;

    public override string ToString() => $"({Left},{Top})-({Right},{Bottom})";
}
