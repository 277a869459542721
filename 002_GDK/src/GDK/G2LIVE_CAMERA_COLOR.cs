/*
 * Camera colour adjustment kinds and step values, where DOWN steps by -1.
 */
namespace GDK
{
	public struct G2LIVE_CAMERA_COLOR
	{
		public enum TYPE
		{
			REVERT = -1,
			BRIGHTNESS = 0,
			CONTRAST = 1,
			SATURATION = 2,
			HUE = 3
		}

		public enum VALUE
		{
			DEFAULT = 0,
			UP = 1,
			DOWN = -1
		}

	}
}
