/*
 * Adds a camera GUID next to a colour status that carries its own int camera.
 */
namespace GDK
{
	public struct G2LIVE_PARAM_COMMAND_CONTROL_COLOR_STATUS
	{
		public G2LIVE_COMMAND_CONTROL_COLOR_STATUS _status;
		public G2GUID _camera;
	}
}
