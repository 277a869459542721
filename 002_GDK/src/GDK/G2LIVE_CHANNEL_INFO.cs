/*
 * Identifies a live channel by GUID plus extended channel and stream data.
 */
namespace GDK
{
	public struct G2LIVE_CHANNEL_INFO
	{
		public G2GUID _guid;
		public int _channelext;
		public byte _stream_count;
		public uint _stream_remote;
	}
}
