/*
 * Scope list with an int tag: 1 for clip-copy, 2 for goto.
 */
namespace GDK
{
	public struct G2PLAY_SCOPE_LIST
	{
		public G2SCOPE_LIST _list;
		public int _type; /* enum G2PLAY_SCOPE_TYPE.TYPE */
	}
}
