/*
 * Audio codec info with an int count and a root GUID.
 */
namespace GDK
{
	public struct G2LIVE_PARAM_AUDIO_CODEC_INFO
	{
		public G2AUDIO_CODEC_INFO _ci;
		public int _num;
		public G2GUID _root;
	}
}
