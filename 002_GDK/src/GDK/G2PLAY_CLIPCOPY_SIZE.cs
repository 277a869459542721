/*
 * Clip-copy size report: a status code, a uint size and the covered scope.
 */
namespace GDK
{
	public struct G2PLAY_CLIPCOPY_SIZE
	{
		public int _status;
		public uint _size;
		public G2SCOPE _scope;
	}
}
