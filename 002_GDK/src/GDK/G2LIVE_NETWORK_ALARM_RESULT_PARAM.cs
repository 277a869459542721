/*
 * Attaches a GUID to a network alarm result.
 */
namespace GDK
{
	public struct G2LIVE_NETWORK_ALARM_RESULT_PARAM
	{
		public G2GUID _guid;
		public G2LIVE_NETWORK_ALARM_RESULT _result;
	}
}
