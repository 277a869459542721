/*
 * Stores the watermark and timecode choices that the scheduler reads after each successful export
 * to decide whether ffmpeg draws overlays and where. Both overlays are off until enabled.
 */
using System.Runtime.Serialization;

namespace MP4Manager.App.Models
{
    [DataContract]
    public sealed class OverlaySettings
    {
        [DataMember]
        public bool WatermarkEnabled { get; set; }

        [DataMember]
        public WatermarkType WatermarkMode { get; set; }

        [DataMember]
        public string WatermarkText { get; set; } = "Example Video Services";

        [DataMember]
        public string WatermarkImagePath { get; set; } = "";

        [DataMember]
        public int WatermarkFontSize { get; set; } = 16;

        [DataMember]
        public int WatermarkOpacity { get; set; } = 60;

        [DataMember]
        public bool TimecodeEnabled { get; set; }

        /// <summary>
        /// The colons are stored with a backslash before each one and are passed on as they stand.
        /// </summary>
        [DataMember]
        public string TimecodeFormat { get; set; } = @"yyyy-MM-dd HH\:mm\:ss";

        [DataMember]
        public bool TimecodeShowNvrCamera { get; set; }

        [DataMember]
        public bool TimecodeFollowClipClock { get; set; }

        [DataMember]
        public OverlayPosition Position { get; set; } = OverlayPosition.BottomRight;

        /// <summary>
        /// Null means unset and is left out when serialized. The scheduler then places the
        /// watermark at the shared Position.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public OverlayPosition? WatermarkImagePosition { get; set; }

        /// <summary>
        /// Null likewise falls back to Position for the timecode, so both overlays can share one
        /// corner unless set apart.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public OverlayPosition? TimecodePosition { get; set; }

        [DataMember]
        public WatermarkImageSizePreset WatermarkImageSize { get; set; }
    }
}
