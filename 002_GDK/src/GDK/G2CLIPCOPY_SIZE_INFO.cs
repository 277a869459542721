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

		/// <summary>
		/// One entry per size, up to MAX_SLICE; each _size must fit a uint.
		/// </summary>
		public void set(ulong[] sizes)
		{
			_info = new G2PLAY_CLIPCOPY_SIZE[MAX_SLICE];
			_info_len = (uint)System.Math.Min(sizes.Length, MAX_SLICE);
			for (int i = 0; i < _info_len; i++)
				_info[i]._size = (uint)sizes[i];
		}

		public bool empty()
		{
			return _info == null || _info_len == 0;
		}
	}
}
