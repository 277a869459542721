using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// What the logged-in account may do: _authority holds TYPE bits.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2RAS_AUTHORITY
	{
		public enum TYPE
		{
			AUTHORITY_SEARCH = 0x1,
			AUTHORITY_CLIP_COPY = 0x2,
			AUTHORITY_SETUP_EXPORT = 0x4
		}

		public int _level;
		public int _authority;

		public int level { get { return _level; } }

		public bool is_authority(TYPE authority)
		{
			return (_authority & (int)authority) != 0;
		}
	}
}
