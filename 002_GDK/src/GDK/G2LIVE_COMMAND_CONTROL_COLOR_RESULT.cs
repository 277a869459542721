/*
 * Wraps a colour-control command with a camera number and int result.
 */
namespace GDK
{
	public struct G2LIVE_COMMAND_CONTROL_COLOR_RESULT
	{
		public G2LIVE_COMMAND_CONTROL_COLOR _control;
		public int _camera;
		public int _result;
	}
}
