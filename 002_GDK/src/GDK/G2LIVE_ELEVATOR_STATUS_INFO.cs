/*
 * Couples an elevator status reading with a uint sequence number.
 */
namespace GDK
{
	public struct G2LIVE_ELEVATOR_STATUS_INFO
	{
		public uint _seq_number;
		public G2CODEC_INFO_SI_ELEVATOR_STATUS _result;
	}
}
