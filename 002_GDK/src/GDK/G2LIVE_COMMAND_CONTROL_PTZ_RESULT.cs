/*
 * Reports a PTZ command outcome as camera number plus int result.
 */
namespace GDK
{
	public struct G2LIVE_COMMAND_CONTROL_PTZ_RESULT
	{
		public int _camera;
		public int _result;
	}
}
