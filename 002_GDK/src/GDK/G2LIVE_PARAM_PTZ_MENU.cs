/*
 * PTZ menu data addressed to one camera by number.
 */
namespace GDK
{
	public struct G2LIVE_PARAM_PTZ_MENU
	{
		public G2LIVE_PTZ_MENU _data;
		public int _camera;
	}
}
