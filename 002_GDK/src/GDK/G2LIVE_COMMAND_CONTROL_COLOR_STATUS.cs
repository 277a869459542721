/*
 * Pairs a colour-control command with its range for one camera.
 */
namespace GDK
{
	public struct G2LIVE_COMMAND_CONTROL_COLOR_STATUS
	{
		public G2LIVE_COMMAND_CONTROL_COLOR _control;
		public G2LIVE_COMMAND_CONTROL_COLOR_RANGE _range;
		public int _camera;
	}
}
