/*
 * Decoder codec enum where UNKNOWN is 0, H264 is 1 and HEVC is 2.
 */
namespace GDK
{
	public struct G2DECODER_CODEC
	{
		public enum TYPE
		{
			UNKNOWN = 0,
			H264,
			HEVC
		}
	}
}
