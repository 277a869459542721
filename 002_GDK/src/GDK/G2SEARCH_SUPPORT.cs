/*
 * Lists the queries for mini bank and clip features, numbered from 0 in order.
 */
namespace GDK
{
	public struct G2SEARCH_SUPPORT
	{
		public enum QUERY
		{
			MINIBANK_PLAYER = 0,
			MINIBANK_AUDIO,
			CLIP_PLAYER,
			CLIP_EXCLUDE_PLAYER,
			CLIP_AVAIL_CHANNEL
		}
	}
}
