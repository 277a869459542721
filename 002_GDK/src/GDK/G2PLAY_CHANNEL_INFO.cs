/*
 * Identifies a playback channel by GUID and extended channel number.
 */
namespace GDK
{
	public struct G2PLAY_CHANNEL_INFO
	{
		public G2GUID _guid;
		public int _channelext;
	}
}
