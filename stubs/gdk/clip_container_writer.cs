// Part of the stand-in for the recorder SDK's native library (G2ClientGDKx86.dll) and the
// recorder it connects to: writes a clip copy in the clip container ("G2FDb") layout, which
// tester_app_mp4_exporter's G2FDbHeaderParser reads. All numbers are little-endian.
//
//   0x00  16  FileMagic      ASCII "G2FDb", NUL-padded
//   0x10  16  StorageMagic   ASCII "ClipCopy", NUL-padded
//   0x20   4  LogicalSize    u32, bytes in the container (the file length)
//   0x24   4  TimestampUnix  u32, first frame time, UTC seconds since 1970-01-01
//   0x28       product metadata section: records up to the aux magic
//              int 4 = package code, int 20 = device count, blob 2 = product name,
//              hardware version, firmware version, build version, int 1 = section flag
//   A     16  "ClipAuxInfoMagic"
//   A+0x10     aux records: int 1 = section flag, blob 2 = display name, blob 3 = camera name
//              ("Camera <camera + 1>"), then zero bytes up to A+0x240 (576 bytes from A)
//   A+0x240    video region (FirstVideoOffset) up to LogicalSize (VideoDataEnd)
//
// A record is [field id u8 (1..0x40)][type u8][A u32 = 0] and then
//   type 0x07 integer: [size u32 = 4][value u32]
//   type 0x0A float:   [size u32 = 4][value f32]
//   type 0x0C blob:    [length u32][length ASCII bytes]
//
// The video region holds the access units in order, each written as
//   access unit delimiter (HEVC 00 00 00 01 46 01 50, H.264 00 00 00 01 09 F0; it replaces the
//     unit's own delimiter, if any)
//   one zero byte and the per-frame meta tag, 16 bytes: 00 00 01 0A 00 00 00 00 04 00 00 00 +
//     fps f32 (two zero bytes and a float record of field 1), so that the tag starts with a
//     4-byte start code of its own
//   the rest of the unit, starting with a 4-byte start code
// A GOP starts at a key frame's delimiter (the unit goes on with a VPS in HEVC, an SPS in H.264);
// the meta tag of that frame is the GOP's metadata block.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GDK
{
	internal static class clip_container_writer
	{
		public const string product_name = "GDK recorder stand-in";
		public const string hardware_version = "1.0";
		public const string firmware_version = "1.0.0";
		public const string build_version = "1.0.0.1";

		const int aux_section_size = 576;
		static readonly byte[] hevc_aud = new byte[] { 0x00, 0x00, 0x00, 0x01, 0x46, 0x01, 0x50 };
		static readonly byte[] avc_aud = new byte[] { 0x00, 0x00, 0x00, 0x01, 0x09, 0xF0 };
		static readonly byte[] meta_tag_prefix = new byte[] { 0x00, 0x00, 0x01, 0x0A, 0x00, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00 };

		public static byte[] write(IList<byte[]> access_units, bool hevc, float fps, DateTime first_frame_local, int camera)
		{
			MemoryStream output = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(output);

			write_text(writer, "G2FDb", 16);
			write_text(writer, "ClipCopy", 16);
			writer.Write((uint)0);
			writer.Write((uint)(first_frame_local.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);

			write_integer(writer, 4, 1);
			write_integer(writer, 20, 1);
			write_blob(writer, 2, product_name);
			write_blob(writer, 2, hardware_version);
			write_blob(writer, 2, firmware_version);
			write_blob(writer, 2, build_version);
			write_integer(writer, 1, 1);

			long aux = output.Position;
			write_text(writer, "ClipAuxInfoMagic", 16);
			write_integer(writer, 1, 1);
			write_blob(writer, 2, product_name);
			write_blob(writer, 3, "Camera " + (camera + 1));
			writer.Write(new byte[aux + aux_section_size - output.Position]);

			foreach (byte[] unit in access_units)
			{
				int aud_length = delimiter_length(unit, hevc);
				writer.Write(hevc ? hevc_aud : avc_aud);
				writer.Write((byte)0);
				writer.Write(meta_tag_prefix);
				writer.Write(fps);
				// the tag must be followed by a 4-byte start code
				if (unit[aud_length + 2] == 1)
				{
					writer.Write((byte)0);
				}
				writer.Write(unit, aud_length, unit.Length - aud_length);
			}

			writer.Flush();
			byte[] container = output.ToArray();
			BitConverter.GetBytes((uint)container.Length).CopyTo(container, 0x20);
			return container;
		}

		// length of the delimiter NAL with its start code that the unit starts with, 0 if none
		static int delimiter_length(byte[] unit, bool hevc)
		{
			int header = unit[2] == 1 ? 3 : 4;
			if (hevc ? unit[header] == 0x46 : (unit[header] & 0x1F) == 9)
			{
				return header + (hevc ? 3 : 2);
			}
			return 0;
		}

		static void write_text(BinaryWriter writer, string text, int size)
		{
			byte[] field = new byte[size];
			Encoding.ASCII.GetBytes(text, 0, text.Length, field, 0);
			writer.Write(field);
		}

		static void write_integer(BinaryWriter writer, byte field, uint value)
		{
			writer.Write(field);
			writer.Write((byte)0x07);
			writer.Write((uint)0);
			writer.Write((uint)4);
			writer.Write(value);
		}

		static void write_blob(BinaryWriter writer, byte field, string text)
		{
			writer.Write(field);
			writer.Write((byte)0x0C);
			writer.Write((uint)0);
			writer.Write((uint)text.Length);
			writer.Write(Encoding.ASCII.GetBytes(text));
		}
	}
}
