/*
 * Clip-copy error kinds as an enum whose only member, UNKNOWN, is zero.
 */
namespace GDK
{
	public struct G2CLIPCOPY_ERROR
	{
		public enum TYPE
		{
			UNKNOWN = 0
		}
	}
}
