/*
 * Nests the drive MODE enum that legacy play stop notifications carry.
 */
namespace GDK
{
	public struct G2SEARCH_DRIVE
	{
		public enum MODE
		{
			UNKNOWN = 0
		}
	}
}
