/*
 * Declares the watermark kind, where an overlay is placed on the frame, and three image size
 * presets.
 */
namespace MP4Manager.App.Models;

public enum WatermarkType
{
    Text,
    Image
}

public enum OverlayPosition
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Center
}

public enum WatermarkImageSizePreset
{
    Small,
    Medium,
    Large
}
