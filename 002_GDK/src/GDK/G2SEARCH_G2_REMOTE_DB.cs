/*
 * Received by ref as DB info; its enum reports the result of a DB selection.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2SEARCH_G2_REMOTE_DB
	{
		public enum DB_SELECT_RESULT
		{
			UNKNOWN = 0
		}
	}
}
