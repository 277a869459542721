/*
 * Colour-control command: four ushort levels plus the kind of change to apply.
 */
namespace GDK
{
	public struct G2LIVE_COMMAND_CONTROL_COLOR
	{
		public enum CHANGE
		{
			TO_DEFAULT = 0,
			BRIGHTNESS = 1,
			CONTRAST = 2,
			HUE = 3,
			SATURATION = 4,
			ALL = 5
		}

		public ushort _brightness;
		public ushort _contrast;
		public ushort _hue;
		public ushort _saturation;
		/// <summary>
		/// Holds a CHANGE code in one byte; SATURATION is 4 here but 2 in G2LIVE_CAMERA_COLOR.TYPE.
		/// </summary>
		public byte _change;
		public short _change_value;
	}
}
