// Stands in for the recorder SDK's native library (G2ClientGDKx86.dll) and the recorder it
// connects to: the colour and REST status helpers of g2foundation that GDK's own types call
// (G2COLOR, G2REST_API_RESPONSE).
using System;

namespace GDK
{
	public partial class g2foundation
	{
		// RGB of each colour G2IVOBJECT names, indexed by its value (BLACK 0 .. BROWN 8)
		static readonly byte[,] s_ivobject_colors = new byte[,]
		{
			{ 0, 0, 0 },        // BLACK
			{ 255, 255, 255 },  // WHITE
			{ 128, 128, 128 },  // GRAY
			{ 255, 0, 0 },      // RED
			{ 255, 255, 0 },    // YELLOW
			{ 0, 255, 0 },      // GREEN
			{ 0, 0, 255 },      // BLUE
			{ 255, 0, 255 },    // MAGENTA
			{ 165, 42, 42 },    // BROWN
		};

		/// <summary>
		/// The named colour nearest to color (squared RGB distance; alpha is ignored; the lower
		/// value wins a tie).
		/// </summary>
		internal static UInt16 g2_ivobject_rgb_color_to_enum_color(ref G2COLOR.G2RGB_COLOR color)
		{
			UInt16 best = (UInt16)G2IVOBJECT.COLOR.BLACK;
			int best_distance = int.MaxValue;
			for (UInt16 i = 0; i < G2IVOBJECT.COLOR.MAX_COLOR; i++)
			{
				int dr = color._red - s_ivobject_colors[i, 0];
				int dg = color._green - s_ivobject_colors[i, 1];
				int db = color._blue - s_ivobject_colors[i, 2];
				int distance = dr * dr + dg * dg + db * db;
				if (distance < best_distance)
				{
					best = i;
					best_distance = distance;
				}
			}
			return best;
		}

		/// <summary>
		/// Sets rgb to the opaque RGB of a named colour. Any other value (ANY_COLOR, MAX_COLOR and
		/// above) leaves rgb as it is.
		/// </summary>
		internal static void g2_ivobject_enum_color_to_rgb_color(ref G2COLOR.G2RGB_COLOR rgb, UInt16 color)
		{
			if (color >= G2IVOBJECT.COLOR.MAX_COLOR)
				return;
			rgb._red = s_ivobject_colors[color, 0];
			rgb._green = s_ivobject_colors[color, 1];
			rgb._blue = s_ivobject_colors[color, 2];
			rgb._alpha = 255;
		}

		/// <summary>
		/// The number of an HTTP status line, e.g. "HTTP/1.1 404 Not Found" gives 404. A status
		/// without the protocol ("404 Not Found", "404") is read too. False, with result 0, when
		/// there is no three-digit code from 100 to 599.
		/// </summary>
		internal static bool g2_rest_string_code_to_number_code(string status, out ushort result)
		{
			result = 0;
			string[] tokens = (status ?? "").Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			int index = tokens.Length > 0 && tokens[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
			ushort code;
			if (index >= tokens.Length || tokens[index].Length != 3 || !ushort.TryParse(tokens[index], out code) || code < 100 || code > 599)
				return false;
			result = code;
			return true;
		}
	}
}
