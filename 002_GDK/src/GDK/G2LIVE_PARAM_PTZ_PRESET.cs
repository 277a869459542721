/*
 * PTZ preset data addressed to one camera by number.
 */
namespace GDK
{
	public struct G2LIVE_PARAM_PTZ_PRESET
	{
		public G2LIVE_PTZ_PRESET _data;
		public int _camera;
	}
}
