/*
 * Nests the mode enum reported when a legacy search changes mode.
 */
namespace GDK
{
	public struct G2SEARCH_MODE
	{
		public enum TYPE
		{
			UNKNOWN = 0
		}
	}
}
