// Stands in for the recorder SDK's native library (G2ClientGDKx86.dll) and the recorder it
// connects to: the video decoder. A frame is decoded for real by handing it to ffmpeg, which
// writes the picture as PAM (RGBA); the pixels go to the caller's buffer and the size to the
// result.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GDK
{
	public class g2decoder
	{
		public bool startup(int reserved)
		{
			return true;
		}

		public void close()
		{
		}

		public void cleanup()
		{
		}

		// bytes of a decoded picture: four per pixel
		public static int picture_buf_len(int width, int height, int reserved)
		{
			return width * height * 4;
		}

		public bool decompress(ref G2DECODER_VIDEO_PARAM_V3 param, ref byte[] payload, out G2DECODER_VIDEO_RESULT_V3 result)
		{
			result = new G2DECODER_VIDEO_RESULT_V3();
			result._result = (int)G2DECODER_VIDEO_RESULT_V3.RESULT_TYPE.RESULT_FAIL;
			string format;
			switch (param._frame.decoder)
			{
				case G2DECODER_CODEC.TYPE.HEVC:
					format = "hevc";
					break;
				case G2DECODER_CODEC.TYPE.H264:
					format = "h264";
					break;
				default:
					return false;
			}
			if (payload == null || payload.Length == 0)
			{
				return false;
			}
			byte[] pam = recorder.run("ffmpeg", "-v error -f " + format + " -i pipe:0 -frames:v 1 -pix_fmt rgba -c:v pam -f image2pipe pipe:1", payload);
			int width, height, offset;
			if (pam == null || !read_pam_header(pam, out width, out height, out offset) || pam.Length - offset < width * height * 4)
			{
				return false;
			}
			result._res.cx = width;
			result._res.cy = height;
			int length = width * height * 4;
			if (param._buf == IntPtr.Zero || param._buf_len < length)
			{
				result._result = (int)G2DECODER_VIDEO_RESULT_V3.RESULT_TYPE.RESULT_NOT_ENOUGH_BUFFER;
				return false;
			}
			Marshal.Copy(pam, offset, param._buf, length);
			result._result = (int)G2DECODER_VIDEO_RESULT_V3.RESULT_TYPE.RESULT_OK;
			return true;
		}

		// "P7\nWIDTH w\nHEIGHT h\nDEPTH 4\nMAXVAL 255\nTUPLTYPE RGB_ALPHA\nENDHDR\n"
		static bool read_pam_header(byte[] pam, out int width, out int height, out int offset)
		{
			width = 0;
			height = 0;
			offset = 0;
			string head = Encoding.ASCII.GetString(pam, 0, Math.Min(pam.Length, 256));
			int end = head.IndexOf("ENDHDR\n", StringComparison.Ordinal);
			if (!head.StartsWith("P7\n", StringComparison.Ordinal) || end < 0)
			{
				return false;
			}
			offset = end + 7;
			foreach (string line in head.Substring(0, end).Split('\n'))
			{
				string[] parts = line.Split(' ');
				if (parts.Length == 2 && parts[0] == "WIDTH")
				{
					int.TryParse(parts[1], out width);
				}
				else if (parts.Length == 2 && parts[0] == "HEIGHT")
				{
					int.TryParse(parts[1], out height);
				}
			}
			return width > 0 && height > 0;
		}
	}
}
