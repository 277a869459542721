using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace tester_app_mp4_exporter
{
    /// <summary>
    /// Writes an EXIF APP1 segment into every frame_*.jpg of a JPEG export: Make, Model, Software,
    /// the device id as ImageDescription and DateTime in IFD0, and the frame's capture time as
    /// DateTimeOriginal with SubSecTimeOriginal in the Exif sub-IFD. Frame n (in file-name order,
    /// from 0) was captured at FirstFrameLocalTime + n / FpsHint seconds.
    /// </summary>
    internal sealed class JpegExifWriterService
    {
        private const ushort TagImageDescription = 0x010E;
        private const ushort TagMake = 0x010F;
        private const ushort TagModel = 0x0110;
        private const ushort TagSoftware = 0x0131;
        private const ushort TagDateTime = 0x0132;
        private const ushort TagExifIfdPointer = 0x8769;
        private const ushort TagExifVersion = 0x9000;
        private const ushort TagDateTimeOriginal = 0x9003;
        private const ushort TagSubSecTimeOriginal = 0x9291;

        private const ushort TypeAscii = 2;
        private const ushort TypeLong = 4;
        private const ushort TypeUndefined = 7;

        private static readonly byte[] ExifHeader = new byte[] { 0x45, 0x78, 0x69, 0x66, 0x00, 0x00 };

        internal sealed class Request
        {
            public string JpegDirectory;
            public string Make;
            public string CameraModel;
            public string Software;
            public DateTime FirstFrameLocalTime;
            public double FpsHint;
            public string DeviceId;
            /// <summary>
            /// The export's own count of JPEG files; the writer handles the frame_*.jpg files it
            /// finds in JpegDirectory.
            /// </summary>
            public int TotalFrames;
        }

        internal sealed class Result
        {
            public int ProcessedCount;
            public int FailedCount;
            public string FirstError;
        }

        public Result WriteAll(Request request)
        {
            Result result = new Result();
            string[] files = Directory.GetFiles(request.JpegDirectory, "frame_*.jpg", SearchOption.TopDirectoryOnly);
            // The 8-digit counter in the names makes ordinal order the frame order.
            Array.Sort(files, StringComparer.Ordinal);

            double fps = request.FpsHint > 0 ? request.FpsHint : 25.0;
            for (int i = 0; i < files.Length; i++)
            {
                DateTime captureTime = request.FirstFrameLocalTime.AddTicks((long)Math.Round(i * TimeSpan.TicksPerSecond / fps));
                try
                {
                    byte[] jpeg = File.ReadAllBytes(files[i]);
                    File.WriteAllBytes(files[i], InsertExif(jpeg, BuildExifSegment(request, captureTime)));
                    result.ProcessedCount++;
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    if (result.FirstError == null)
                        result.FirstError = Path.GetFileName(files[i]) + ": " + ex.Message;
                }
            }

            return result;
        }

        /// <summary>
        /// Puts the APP1 segment right after SOI, or after the APP0 segment that JFIF wants right
        /// after SOI when the file has one, and drops any APP1 Exif segment the file already has;
        /// everything else is copied unchanged.
        /// </summary>
        private static byte[] InsertExif(byte[] jpeg, byte[] app1)
        {
            if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
                throw new InvalidDataException("not a JPEG file (no SOI marker)");

            int offset = 2;
            if (jpeg.Length >= 6 && jpeg[2] == 0xFF && jpeg[3] == 0xE0)
                offset += 2 + ((jpeg[4] << 8) | jpeg[5]);
            MemoryStream output = new MemoryStream(jpeg.Length + app1.Length);
            output.Write(jpeg, 0, offset);
            output.Write(app1, 0, app1.Length);

            // Walks the marker segments up to SOS; the entropy-coded data after it has no
            // segment lengths and is copied as a whole.
            while (offset + 4 <= jpeg.Length && jpeg[offset] == 0xFF && jpeg[offset + 1] != 0xDA)
            {
                int segmentLength = 2 + ((jpeg[offset + 2] << 8) | jpeg[offset + 3]);
                if (offset + segmentLength > jpeg.Length)
                    throw new InvalidDataException("JPEG segment runs past the end of the file");

                bool isExif = jpeg[offset + 1] == 0xE1 && segmentLength >= 4 + ExifHeader.Length && StartsWith(jpeg, offset + 4, ExifHeader);
                if (!isExif)
                    output.Write(jpeg, offset, segmentLength);
                offset += segmentLength;
            }

            output.Write(jpeg, offset, jpeg.Length - offset);
            return output.ToArray();
        }

        private static bool StartsWith(byte[] data, int offset, byte[] prefix)
        {
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[offset + i] != prefix[i])
                    return false;
            }

            return true;
        }

        private static byte[] BuildExifSegment(Request request, DateTime captureTime)
        {
            string dateText = captureTime.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);

            List<IfdEntry> ifd0 = new List<IfdEntry>();
            if (!string.IsNullOrEmpty(request.DeviceId))
                ifd0.Add(IfdEntry.Ascii(TagImageDescription, request.DeviceId));
            if (!string.IsNullOrEmpty(request.Make))
                ifd0.Add(IfdEntry.Ascii(TagMake, request.Make));
            if (!string.IsNullOrEmpty(request.CameraModel))
                ifd0.Add(IfdEntry.Ascii(TagModel, request.CameraModel));
            if (!string.IsNullOrEmpty(request.Software))
                ifd0.Add(IfdEntry.Ascii(TagSoftware, request.Software));
            ifd0.Add(IfdEntry.Ascii(TagDateTime, dateText));
            IfdEntry exifPointer = new IfdEntry { Tag = TagExifIfdPointer, Type = TypeLong, Count = 1, Data = new byte[4] };
            ifd0.Add(exifPointer);

            List<IfdEntry> exifIfd = new List<IfdEntry>();
            exifIfd.Add(new IfdEntry { Tag = TagExifVersion, Type = TypeUndefined, Count = 4, Data = Encoding.ASCII.GetBytes("0230") });
            exifIfd.Add(IfdEntry.Ascii(TagDateTimeOriginal, dateText));
            exifIfd.Add(IfdEntry.Ascii(TagSubSecTimeOriginal, captureTime.Millisecond.ToString("000", CultureInfo.InvariantCulture)));

            // TIFF layout: 8-byte little-endian header, IFD0 and its values, then the Exif IFD and
            // its values. Offsets count from the start of the TIFF header.
            int ifd0Offset = 8;
            int exifIfdOffset = ifd0Offset + IfdSize(ifd0);
            WriteUInt32(exifPointer.Data, 0, (uint)exifIfdOffset);

            byte[] tiff = new byte[exifIfdOffset + IfdSize(exifIfd)];
            tiff[0] = 0x49;
            tiff[1] = 0x49;
            WriteUInt16(tiff, 2, 42);
            WriteUInt32(tiff, 4, (uint)ifd0Offset);
            WriteIfd(tiff, ifd0Offset, ifd0);
            WriteIfd(tiff, exifIfdOffset, exifIfd);

            // APP1 length counts its own two bytes, the Exif header and the TIFF block.
            int segmentLength = 2 + ExifHeader.Length + tiff.Length;
            if (segmentLength > 0xFFFF)
                throw new InvalidOperationException("EXIF data is too large for one APP1 segment");

            byte[] app1 = new byte[2 + segmentLength];
            app1[0] = 0xFF;
            app1[1] = 0xE1;
            app1[2] = (byte)(segmentLength >> 8);
            app1[3] = (byte)segmentLength;
            Buffer.BlockCopy(ExifHeader, 0, app1, 4, ExifHeader.Length);
            Buffer.BlockCopy(tiff, 0, app1, 4 + ExifHeader.Length, tiff.Length);
            return app1;
        }

        /// <summary>
        /// Entry count, 12-byte entries, next-IFD offset, then the values longer than 4 bytes,
        /// each padded to an even length.
        /// </summary>
        private static int IfdSize(List<IfdEntry> entries)
        {
            int size = 2 + entries.Count * 12 + 4;
            foreach (IfdEntry entry in entries)
            {
                if (entry.Data.Length > 4)
                    size += (entry.Data.Length + 1) & ~1;
            }

            return size;
        }

        private static void WriteIfd(byte[] tiff, int ifdOffset, List<IfdEntry> entries)
        {
            // Entries are written in ascending tag order, as TIFF requires.
            entries.Sort((a, b) => a.Tag.CompareTo(b.Tag));
            WriteUInt16(tiff, ifdOffset, (ushort)entries.Count);
            int valueOffset = ifdOffset + 2 + entries.Count * 12 + 4;
            for (int i = 0; i < entries.Count; i++)
            {
                IfdEntry entry = entries[i];
                int entryOffset = ifdOffset + 2 + i * 12;
                WriteUInt16(tiff, entryOffset, entry.Tag);
                WriteUInt16(tiff, entryOffset + 2, entry.Type);
                WriteUInt32(tiff, entryOffset + 4, (uint)entry.Count);
                if (entry.Data.Length <= 4)
                {
                    Buffer.BlockCopy(entry.Data, 0, tiff, entryOffset + 8, entry.Data.Length);
                }
                else
                {
                    WriteUInt32(tiff, entryOffset + 8, (uint)valueOffset);
                    Buffer.BlockCopy(entry.Data, 0, tiff, valueOffset, entry.Data.Length);
                    valueOffset += (entry.Data.Length + 1) & ~1;
                }
            }

            // The next-IFD offset stays 0: there is no thumbnail IFD.
        }

        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        private sealed class IfdEntry
        {
            public ushort Tag;
            public ushort Type;
            public int Count;
            public byte[] Data;

            /// <summary>
            /// EXIF ASCII is 7-bit with a closing NUL; other characters become '?'.
            /// </summary>
            public static IfdEntry Ascii(ushort tag, string text)
            {
                byte[] data = Encoding.ASCII.GetBytes(text + "\0");
                return new IfdEntry { Tag = tag, Type = TypeAscii, Count = data.Length, Data = data };
            }
        }
    }
}
