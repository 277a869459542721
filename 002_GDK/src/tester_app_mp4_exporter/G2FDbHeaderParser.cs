/*
 * Reads the whole container into memory and checks the header magic, then reads the fixed header
 * fields and finds the aux section by its magic. The product and aux sections go to
 * G2MetadataSectionParser, and G2ExportMetadataBuilder turns them into export metadata. The video
 * region after the aux section is scanned byte by byte for access unit delimiters and GOP starts.
 * Every result lands in one G2FDbContainerInfo. Each early return leaves Valid unset and puts the
 * reason in ParseMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace tester_app_mp4_exporter
{
    /// <summary>
    /// Reads a clip container in the layout the recorder writes (described at the top of
    /// stubs/gdk/clip_container_writer.cs): header, product and aux metadata sections, then the
    /// GOPs of the video region. A file that is not such a container gives Valid false and a
    /// ParseMessage saying why.
    /// </summary>
    internal sealed class G2FDbHeaderParser
    {
        /// <summary>
        /// The header holds a 16-byte file magic, a 16-byte storage magic, the logical size at 0x20
        /// and a Unix timestamp at 0x24; the product section follows at 0x28.
        /// </summary>
        private const int ProductSectionOffset = 0x28;
        // The aux section runs 576 bytes from its magic; the video region follows it.
        internal const int AuxSectionSize = 576;
        /// <summary>
        /// Only the first 12 tag bytes are compared; the last 4 hold the frame-rate float.
        /// </summary>
        private const int MetaTagSize = 16;
        /// <summary>
        /// After two zero bytes comes field 1, record type 0x0A, argument A of 0 and a
        /// little-endian size of 4.
        /// </summary>
        private static readonly byte[] MetaTagPrefix = new byte[] { 0x00, 0x00, 0x01, 0x0A, 0x00, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00 };

        public G2FDbContainerInfo Parse(string path)
        {
            G2FDbContainerInfo info = new G2FDbContainerInfo();
            info.SourcePath = path;

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                info.ParseMessage = "Container file was not found.";
                return info;
            }

            byte[] data = File.ReadAllBytes(path);
            info.FileSize = data.Length;
            // The length check keeps the reads at 0x20 and 0x24 in bounds. ReadText stops at the
            // first zero byte, so the field must hold exactly these five characters before a NUL.
            if (data.Length < ProductSectionOffset || ReadText(data, 0, 16) != "G2FDb")
            {
                info.ParseMessage = "Not a G2FDb container: the file magic is missing.";
                return info;
            }

            info.FileMagic = ReadText(data, 0, 16);
            info.StorageMagic = ReadText(data, 0x10, 16);
            info.LogicalSize = BitConverter.ToUInt32(data, 0x20);
            info.TimestampUnix = BitConverter.ToUInt32(data, 0x24);
            // A zero timestamp leaves TimestampUtc unset.
            if (info.TimestampUnix != 0)
            {
                info.TimestampUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(info.TimestampUnix);
            }

            info.ClipAuxInfoMagicOffset = IndexOf(data, Encoding.ASCII.GetBytes("ClipAuxInfoMagic"), ProductSectionOffset);
            info.PzMagicOffset = IndexOf(data, Encoding.ASCII.GetBytes("This is PZ Magic"), ProductSectionOffset);
            // Both magics are searched from 0x28; ClipAuxInfoMagic wins when both are present, and
            // -1 means not found.
            int auxOffset = info.ClipAuxInfoMagicOffset >= 0 ? info.ClipAuxInfoMagicOffset : info.PzMagicOffset;
            if (auxOffset < 0)
            {
                info.ParseMessage = "The aux section magic was not found.";
                return info;
            }

            G2MetadataSectionParser sectionParser = new G2MetadataSectionParser();
            // The product section runs from 0x28 up to the aux magic.
            info.ProductSection = sectionParser.ParseProductSection(data, ProductSectionOffset, auxOffset);
            info.AuxSection = sectionParser.ParseAuxSection(data, info.PzMagicOffset, info.ClipAuxInfoMagicOffset);
            info.ExportMetadata = new G2ExportMetadataBuilder().Build(info.ProductSection, info.AuxSection);
            info.ProductMetadataStrings = info.ProductSection.TextValues;
            info.AuxMetadataStrings = info.AuxSection.TextValues;
            info.ProductName = info.ExportMetadata.ProductName;
            info.HardwareVersion = info.ExportMetadata.HardwareVersion;
            info.SoftwareVersion = info.ExportMetadata.SoftwareVersion;
            info.BuildVersion = info.ExportMetadata.BuildVersion;
            info.ExportDisplayName = info.ExportMetadata.DisplayName;
            // The camera name is the aux section's field-3 text.
            foreach (G2MetadataRecord record in info.AuxSection.Records)
            {
                if (record.RecordType == G2MetadataRecordType.Blob && record.FieldId == 3)
                {
                    info.CameraName = record.PrintableText;
                    break;
                }
            }

            // For example, aux magic at 0x100 gives a first video offset of 0x100 + 576 = 0x340.
            info.FirstVideoOffset = auxOffset + AuxSectionSize;
            // The lesser of the logical size and the file length, so bytes past the logical size
            // are ignored and a short file is not read past its end.
            info.VideoDataEnd = (int)Math.Min(info.LogicalSize, (uint)data.Length);
            // Five bytes are needed: the 4-byte start code and the first NAL header byte.
            if (info.FirstVideoOffset + 5 > info.VideoDataEnd || !IsStartCode(data, info.FirstVideoOffset))
            {
                info.ParseMessage = "No video region follows the aux section.";
                return info;
            }

            // The video region starts with an access unit delimiter, whose NAL header tells the codec.
            byte header = data[info.FirstVideoOffset + 4];
            // 0x46 is HEVC NAL type 35 (0x46 >> 1), an access unit delimiter with layer id 0; in
            // H.264 the low five bits equal 9 for a delimiter.
            if (header == 0x46)
            {
                info.VideoCodecFamily = G2VideoCodecFamily.Hevc;
                info.VideoStartMarkerType = "AUD+VPS";
            }
            else if ((header & 0x1F) == 9)
            {
                info.VideoCodecFamily = G2VideoCodecFamily.Avc;
                info.VideoStartMarkerType = "AUD+SPS";
            }
            else
            {
                info.ParseMessage = "The video region does not start with an access unit delimiter.";
                return info;
            }

            info.ParserPathUsed = "header+sections+gop-scan";
            ScanGops(data, info);
            // Valid needs at least one GOP; a delimiter alone is not enough.
            info.Valid = info.GopCount > 0;
            info.ParseMessage = info.Valid
                ? string.Format("Parsed {0} GOPs with {1} access units.", info.GopCount, info.AudCount)
                : "No GOP (delimiter, meta tag, parameter sets) was found in the video region.";
            return info;
        }

        /// <summary>
        /// Counts the access unit delimiters of the video region. A delimiter followed by a meta tag
        /// and a VPS (HEVC) or SPS (H.264) starts a GOP, and that tag is the GOP's metadata block.
        /// </summary>
        private static void ScanGops(byte[] data, G2FDbContainerInfo info)
        {
            bool hevc = info.VideoCodecFamily == G2VideoCodecFamily.Hevc;
            // The delimiter's length in bytes is the start code, the NAL header (2 bytes for HEVC,
            // 1 for H.264) and one payload byte.
            int audLength = hevc ? 7 : 6;
            List<int> gopOffsets = new List<int>();
            List<G2GopMetadataBlock> blocks = new List<G2GopMetadataBlock>();

            for (int offset = info.FirstVideoOffset; offset + 5 <= info.VideoDataEnd; offset++)
            {
                if (!IsStartCode(data, offset) || !(hevc ? data[offset + 4] == 0x46 : (data[offset + 4] & 0x1F) == 9))
                {
                    continue;
                }

                // Every delimiter is counted, whether or not it starts a GOP.
                info.AudCount++;
                // One zero byte in front of the tag gives it a 4-byte start code.
                int tag = offset + audLength + 1;
                // For example, an HEVC delimiter at 0x340 puts the tag at 0x340 + 7 + 1 = 0x348
                // and the next NAL at 0x358.
                int next = tag + MetaTagSize;
                if (!MatchesMetaTag(data, tag) || next + 5 > info.VideoDataEnd)
                {
                    continue;
                }

                // This is set as soon as any tag matches, even when no parameter set follows it.
                info.PerFrameMetaTagSize = MetaTagSize;
                byte nal = data[next + 4];
                // HEVC NAL type 32 (VPS) sits in bits 1 to 6 of the header byte; H.264 type 7
                // (SPS) is in the low five bits.
                if (IsStartCode(data, next) && (hevc ? ((nal >> 1) & 0x3F) == 32 : (nal & 0x1F) == 7))
                {
                    G2GopMetadataBlock block = new G2GopMetadataBlock();
                    block.Index = blocks.Count;
                    block.MetadataStartOffset = tag;
                    block.AudOffset = offset;
                    block.VpsOffset = next;
                    // The float record starts after the tag's two leading zero bytes.
                    block.Floats = new G2MetadataRecord[] { ReadFloatRecord(data, tag + 2) };
                    block.FrameRate = block.Floats[0].ValueFloat;
                    blocks.Add(block);
                    gopOffsets.Add(offset);
                }
            }

            info.GopOffsets = gopOffsets.ToArray();
            info.GopMetadataBlocks = blocks.ToArray();
            info.GopCount = gopOffsets.Count;
            if (blocks.Count > 0)
            {
                // The container's frame rate is taken from the first GOP only.
                info.FrameRate = blocks[0].FrameRate.Value;
            }
        }

        /// <summary>
        /// The meta tag is two zero bytes and a float record of field 1: [01][0A][A u32][size u32 = 4][fps f32].
        /// </summary>
        private static G2MetadataRecord ReadFloatRecord(byte[] data, int offset)
        {
            G2MetadataRecord record = new G2MetadataRecord();
            record.Offset = offset;
            record.FieldId = data[offset];
            record.RecordType = G2MetadataRecordType.Float;
            record.ArgumentA = BitConverter.ToUInt32(data, offset + 2);
            record.ArgumentB = BitConverter.ToUInt32(data, offset + 6);
            record.ValueFloat = BitConverter.ToSingle(data, offset + 10);
            // 14 bytes: field id, type byte, two u32 arguments and the f32 value.
            record.Length = 14;
            record.SemanticName = "frame-rate";
            return record;
        }

        private static bool MatchesMetaTag(byte[] data, int offset)
        {
            // All 16 tag bytes must fit in the file, even though only the prefix is compared.
            if (offset + MetaTagSize > data.Length)
            {
                return false;
            }

            for (int i = 0; i < MetaTagPrefix.Length; i++)
            {
                if (data[offset + i] != MetaTagPrefix[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsStartCode(byte[] data, int offset)
        {
            // Only the 4-byte start code 00 00 00 01 is recognised. Callers keep offset + 4 within
            // VideoDataEnd before calling.
            return data[offset] == 0x00 && data[offset + 1] == 0x00 && data[offset + 2] == 0x00 && data[offset + 3] == 0x01;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int startOffset)
        {
            // Returns the first match at or after startOffset. It returns -1 when there is none,
            // or when the pattern is longer than what is left.
            for (int i = startOffset; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }

                if (j == pattern.Length)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A NUL-padded ASCII field, up to its first zero byte.
        /// </summary>
        private static string ReadText(byte[] data, int offset, int size)
        {
            int length = 0;
            // The read stops at size even without a NUL. Callers pass offsets that the 0x28 length
            // check keeps in bounds.
            while (length < size && data[offset + length] != 0)
            {
                length++;
            }

            return Encoding.ASCII.GetString(data, offset, length);
        }
    }
}
