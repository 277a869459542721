/*
 * Live audio-out target: a root GUID and a camera number.
 */
namespace GDK
{
	public struct G2LIVE_PARAM_LIVE_AUDIO_OUT
	{
		public G2GUID _root;
		public int _camera;
	}
}
