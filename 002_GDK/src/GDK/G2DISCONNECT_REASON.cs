namespace GDK
{
	public struct G2DISCONNECT_REASON
	{
		public enum TYPE
		{
			UNKNOWN = 0,
			NORMAL,             // closed on request
			HOST_UNREACHABLE,   // no such host or nothing listens
			SERVICE_UNAVAILABLE, // the host has no recordings to serve
			LOGIN_FAILED,       // unknown user or wrong password
			CONNECTION_LOST
		}
	}
}
