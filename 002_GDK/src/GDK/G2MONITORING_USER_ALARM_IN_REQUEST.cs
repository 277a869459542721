/*
 * User alarm-in request: a fixed-size sequence id string and a data string.
 */
namespace GDK
{
	public struct G2MONITORING_USER_ALARM_IN_REQUEST
	{
		public G2STRING_32 _sequence_id;
		public G2STRING_256 _data;
	}
}
