using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Measured size of a clip copy, one entry per output file (slice). Only the first _info_len
	/// entries of _info are used.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2CLIPCOPY_SIZE_INFO
	{
		public const int MAX_SLICE = 16;

		[MarshalAs( UnmanagedType.ByValArray, SizeConst = MAX_SLICE )]
		public G2PLAY_CLIPCOPY_SIZE[] _info;
		public uint _info_len;

		public bool empty()
		{
			return _info == null || _info_len == 0;
		}
	}
}
