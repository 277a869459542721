/*
 * Nests the NAT type enum, whose zero value is UNKNOWN.
 */
namespace GDK
{
	public struct G2NAT_INFO
	{
		public enum TYPE
		{
			UNKNOWN = 0
		}
	}
}
