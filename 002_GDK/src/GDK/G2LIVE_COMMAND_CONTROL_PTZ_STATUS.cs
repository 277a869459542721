/*
 * Pairs a PTZ control command with its range for one camera.
 */
namespace GDK
{
	public struct G2LIVE_COMMAND_CONTROL_PTZ_STATUS
	{
		public G2LIVE_COMMAND_CONTROL_PTZ _control;
		public G2LIVE_COMMAND_CONTROL_PTZ_RANGE _range;
		public int _camera;
	}
}
