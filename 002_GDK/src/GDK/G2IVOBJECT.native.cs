/*
 * Mirrors a native record for one detected object in sequential layout, together with the code
 * tables its numeric fields draw on. Type, direction and status are stored as small integers
 * holding the nested constants, and ANY_TYPE, ANY_COLOR and ANY_DIRECTION all reuse ANY_VALUE.
 * Variable-length data is carried as native pointers, each followed by a uint length, so those
 * arrays sit outside this struct.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public unsafe struct G2IVOBJECT
	{
		public const int INVALID_ID = -1;
		/// <summary>
		/// 65535 is the largest ushort, so ANY_TYPE still fits the ushort _type field.
		/// </summary>
		public const int ANY_VALUE = 65535;

		public struct TYPE
		{
			public const int UNKNOWN = 0;
			public const int HUMAN = 1;
			public const int VEHICLE = 2;
			public const int BICYCLE = 3;
			public const int TRAIN = 4;
			public const int PET = 5;
			public const int SHIP = 6;
			/// <summary>
			/// MAX_TYPE counts the defined kinds 0 to 6; SUPPORTED_MAX_TYPE is a wider bound, and
			/// FACE at 256 lies beyond both.
			/// </summary>
			public const int MAX_TYPE = 7;
			public const int SUPPORTED_MAX_TYPE = 30;
			public const int FACE = 256;
			public const int ANY_TYPE = ANY_VALUE;
		}

		public struct COLOR
		{
			public const int BLACK = 0;
			public const int WHITE = 1;
			public const int GRAY = 2;
			public const int RED = 3;
			public const int YELLOW = 4;
			public const int GREEN = 5;
			public const int BLUE = 6;
			public const int MAGENTA = 7;
			public const int BROWN = 8;
			public const int MAX_COLOR = 9;
			public const int SUPPORTED_MAX_COLOR = 20;
			public const int ANY_COLOR = ANY_VALUE;
		}

		public struct DIRECTION
		{
			public const int UNKNOWN = 0;
			public const int NORTH = 1;
			public const int NORTH_EAST = 2;
			public const int EAST = 3;
			public const int SOUTH_EAST = 4;
			public const int SOUTH = 5;
			public const int SOUTH_WEST = 6;
			public const int WEST = 7;
			public const int NORTH_WEST = 8;
			public const int MAX_DIRECTION = 9;
			public const int SUPPORTED_MAX_DIRECTION = 9;
			public const int ANY_DIRECTION = ANY_VALUE;
		}

		public struct STATUS
		{
			public const int UNKNOWN = 0;
			public const int LEFT = 1;
			public const int REMOVED = 2;
			public const int MAX_STATUS = 3;
		}

		public struct G2FACEINFO
		{
			public const int UNDEFINED = -1;
			public const int FALSE = 0;
			public const int TRUE = 1;
			/// <summary>
			/// A signed byte taking -1, 0 or 1, so a third, undefined state exists besides true and
			/// false.
			/// </summary>
			public sbyte mask_on;
		}

		public int _id;
		public int _tracking_id;
		public ushort _type;
		public short _direction;
		public float _confidence;
		public G2SHAPE.G2RECTANGLEF32 _bounding_box;
		public G2COLOR.G2RGB_COLOR _bounding_box_color;
		/// <summary>
		/// Native pointer whose element count is kept in _rgb_colors_len.
		/// </summary>
		public System.IntPtr _rgb_colors_ptr;
		public uint _rgb_colors_len;
		public ushort _status;
		public System.IntPtr _events_ptr;
		public uint _events_len;
		public System.IntPtr _colors_ptr;
		public uint _colors_len;
		public System.IntPtr _color_probabilities_ptr;
		public uint _color_probabilities_len;
		public G2FACEINFO _face_info;
	}
}
