/*
 * Nests the login failure enum that admin detour disconnects pass as reason_user.
 */
namespace GDK
{
	public struct G2SERVICE_LOGIN_FAIL_REASON
	{
		public enum TYPE
		{
			UNKNOWN = 0
		}
	}
}
