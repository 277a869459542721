/*
 * Holds what a parse of a G2FDb container found, from header identity and decoded metadata strings
 * to GOP layout and marker offsets, and renders it as an indented text report. The fields are
 * public and are filled by outside code, while ToSummary only reads them. Null strings print as
 * placeholders such as (none) or (unknown). Optional lists and sections are left out of the report
 * when they are null or empty.
 */
using System;
using System.Text;

namespace tester_app_mp4_exporter
{
    internal sealed class G2FDbContainerInfo
    {
        public bool Valid;
        public G2VideoCodecFamily VideoCodecFamily;
        public string ParserPathUsed;
        public string VideoStartMarkerType;

        // Header identity.
        public string SourcePath;
        public long FileSize;
        public string FileMagic;
        public string StorageMagic;
        public uint LogicalSize;
        public uint TimestampUnix;
        /// <summary>
        /// Left at DateTime.MinValue, the field default, when no timestamp was set, and ToSummary
        /// omits the line in that case.
        /// </summary>
        public DateTime TimestampUtc;

        // Identity strings decoded from the metadata sections.
        public string CameraName;
        public string ProductName;
        public string HardwareVersion;
        public string SoftwareVersion;
        public string BuildVersion;
        public string ExportDisplayName;
        /// <summary>
        /// The raw strings are printed as their own lists, separate from the record lists of
        /// ProductSection and AuxSection.
        /// </summary>
        public string[] ProductMetadataStrings;
        public string[] AuxMetadataStrings;
        public G2MetadataSectionInfo ProductSection;
        public G2MetadataSectionInfo AuxSection;
        public G2ExportMetadata ExportMetadata;
        public G2GopMetadataBlock[] GopMetadataBlocks;

        // Structural properties.
        public float FrameRate;
        /// <summary>
        /// Printed independently of GopOffsets, so the report never checks that this count matches
        /// the array length.
        /// </summary>
        public int GopCount;
        public int[] GopOffsets;      // byte offsets of each GOP start
        public int FirstVideoOffset;
        public int VideoDataEnd;      // byte offset of end of video data region
        public int AudCount;
        public int PerFrameMetaTagSize;

        /// <summary>
        /// A value of -1 marks a magic that was not located, because 0 is a valid byte offset;
        /// ToSummary prints (not found) for any negative value.
        /// </summary>
        public int PzMagicOffset = -1;
        public int ClipAuxInfoMagicOffset = -1;

        // Parse outcome.
        public string ParseMessage;

        /// <summary>
        /// Builds the report with one AppendLine per value, so every line, including the last, ends
        /// with the platform newline.
        /// </summary>
        public string ToSummary()
        {
            StringBuilder sb;
            int i;

            sb = new StringBuilder();
            sb.AppendLine("G2FDb Container Info");
            sb.AppendLine("  valid: " + Valid.ToString());
            sb.AppendLine("  video-codec-family: " + VideoCodecFamily.ToString());
            sb.AppendLine("  parser-path: " + (ParserPathUsed ?? "(none)"));
            sb.AppendLine("  video-start-marker: " + (VideoStartMarkerType ?? "(none)"));
            sb.AppendLine("  source: " + (SourcePath ?? "(null)"));
            sb.AppendLine("  file-size: " + FileSize.ToString());
            sb.AppendLine("  file-magic: " + (FileMagic ?? "(none)"));
            sb.AppendLine("  storage-magic: " + (StorageMagic ?? "(none)"));
            sb.AppendLine("  logical-size: " + LogicalSize.ToString());
            sb.AppendLine("  timestamp-unix: " + TimestampUnix.ToString());
            if (TimestampUtc != DateTime.MinValue)
            {
                sb.AppendLine("  timestamp-utc: " + TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            sb.AppendLine("  camera-name: " + (CameraName ?? "(unknown)"));
            sb.AppendLine("  product-name: " + (ProductName ?? "(unknown)"));
            sb.AppendLine("  hardware-version: " + (HardwareVersion ?? "(unknown)"));
            sb.AppendLine("  software-version: " + (SoftwareVersion ?? "(unknown)"));
            sb.AppendLine("  build-version: " + (BuildVersion ?? "(unknown)"));
            sb.AppendLine("  export-display-name: " + (ExportDisplayName ?? "(unknown)"));
            // Export-metadata lines appear only when an ExportMetadata object is attached, and an
            // unset package code or device count prints (unknown).
            if (ExportMetadata != null)
            {
                sb.AppendLine("  export-metadata-structured: " + ExportMetadata.IsStructured.ToString());
                sb.AppendLine("  export-metadata-oem: " + (ExportMetadata.Oem ?? "(unknown)"));
                sb.AppendLine("  export-metadata-package-code: " + (ExportMetadata.PackageCode.HasValue ? ExportMetadata.PackageCode.Value.ToString() : "(unknown)"));
                sb.AppendLine("  export-metadata-device-count: " + (ExportMetadata.DeviceCount.HasValue ? ExportMetadata.DeviceCount.Value.ToString() : "(unknown)"));
            }
            // F1 rounds to one decimal place using the current culture, so 29.97 prints as 30.0.
            sb.AppendLine("  frame-rate: " + FrameRate.ToString("F1"));
            sb.AppendLine("  gop-count: " + GopCount.ToString());
            if (GopOffsets != null)
            {
                for (i = 0; i < GopOffsets.Length; i++)
                {
                    // X6 pads to at least six hex digits, so offset 0x1A2B prints as 0x001A2B, and
                    // larger offsets simply grow longer.
                    sb.AppendLine(string.Format("  gop[{0}]: 0x{1:X6}", i, GopOffsets[i]));
                }
            }
            sb.AppendLine("  first-video-offset: 0x" + FirstVideoOffset.ToString("X6"));
            sb.AppendLine("  video-data-end: 0x" + VideoDataEnd.ToString("X6"));
            sb.AppendLine("  aud-count: " + AudCount.ToString());
            sb.AppendLine("  per-frame-meta-tag-size: " + PerFrameMetaTagSize.ToString());
            sb.AppendLine("  pz-magic-offset: " + (PzMagicOffset >= 0 ? "0x" + PzMagicOffset.ToString("X6") : "(not found)"));
            sb.AppendLine("  clipaux-magic-offset: " + (ClipAuxInfoMagicOffset >= 0 ? "0x" + ClipAuxInfoMagicOffset.ToString("X6") : "(not found)"));
            if (ProductMetadataStrings != null && ProductMetadataStrings.Length > 0)
            {
                sb.AppendLine("  product-metadata-strings:");
                for (i = 0; i < ProductMetadataStrings.Length; i++)
                {
                    sb.AppendLine("    - " + ProductMetadataStrings[i]);
                }
            }
            // Each record describes itself through its own ToSummary, giving one line per record.
            if (ProductSection != null && ProductSection.Records != null && ProductSection.Records.Length > 0)
            {
                sb.AppendLine("  product-section-records:");
                for (i = 0; i < ProductSection.Records.Length; i++)
                {
                    sb.AppendLine("    - " + ProductSection.Records[i].ToSummary());
                }
            }
            if (AuxMetadataStrings != null && AuxMetadataStrings.Length > 0)
            {
                sb.AppendLine("  aux-metadata-strings:");
                for (i = 0; i < AuxMetadataStrings.Length; i++)
                {
                    sb.AppendLine("    - " + AuxMetadataStrings[i]);
                }
            }
            if (AuxSection != null && AuxSection.Records != null && AuxSection.Records.Length > 0)
            {
                sb.AppendLine("  aux-section-records:");
                for (i = 0; i < AuxSection.Records.Length; i++)
                {
                    sb.AppendLine("    - " + AuxSection.Records[i].ToSummary());
                }
            }
            // Each GOP block prints one line of offsets and frame rate, followed by its float
            // entries indented one level deeper.
            if (GopMetadataBlocks != null && GopMetadataBlocks.Length > 0)
            {
                sb.AppendLine("  gop-metadata-blocks:");
                for (i = 0; i < GopMetadataBlocks.Length; i++)
                {
                    G2GopMetadataBlock block = GopMetadataBlocks[i];

                    // The 0.### format keeps up to three decimals and drops trailing zeros, so
                    // 25.000 prints as 25 and 29.970 as 29.97; a null frame rate prints (unknown).
                    sb.AppendLine(string.Format(
                        "    - gop[{0}] metadata=0x{1:X6} aud=0x{2:X6} vps=0x{3:X6} fps={4}",
                        block.Index,
                        block.MetadataStartOffset,
                        block.AudOffset,
                        block.VpsOffset,
                        block.FrameRate.HasValue ? block.FrameRate.Value.ToString("0.###") : "(unknown)"));

                    // A block with null Floats prints only its header line.
                    if (block.Floats != null)
                    {
                        for (int j = 0; j < block.Floats.Length; j++)
                        {
                            sb.AppendLine("      * " + block.Floats[j].ToSummary());
                        }
                    }
                }
            }
            // The message line always ends the report, printing (none) when parsing set no
            // message.
            sb.AppendLine("  message: " + (ParseMessage ?? "(none)"));

            return sb.ToString();
        }
    }
}
