/*
 * Live command outcome codes: 0 unknown, 1 success, 2 failure.
 */
namespace GDK
{
	public struct G2LIVE_COMMAND_RESULT
	{
		public enum TYPE
		{
			UNKNOWN = 0,
			SUCCESS = 1,
			FAIL = 2
		}
	}
}
