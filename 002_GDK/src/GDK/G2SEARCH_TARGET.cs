/*
 * Nests the target enum named when a search target has no recorded data.
 */
namespace GDK
{
	public struct G2SEARCH_TARGET
	{
		public enum TYPE
		{
			UNKNOWN = 0
		}
	}
}
