/*
 * Play usage kinds: 0 for playback, 1 for log.
 */
namespace GDK
{
	public struct G2PLAY_USAGE
	{
		public enum TYPE
		{
			PLAYBACK = 0,
			LOG
		}
	}
}
