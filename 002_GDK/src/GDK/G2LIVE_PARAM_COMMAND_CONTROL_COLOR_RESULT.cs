/*
 * Adds a camera GUID next to a colour result that carries its own int camera.
 */
namespace GDK
{
	public struct G2LIVE_PARAM_COMMAND_CONTROL_COLOR_RESULT
	{
		public G2LIVE_COMMAND_CONTROL_COLOR_RESULT _result;
		public G2GUID _camera;
	}
}
