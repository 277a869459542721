/*
 * Pairs a rollback camera with a speed stored as an int and read or written through the typed
 * speed property.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2PLAYBACK_COMMAND
	{
		public G2ROLLBACK_INFO _rbi;
		public int _speed; /* G2PLAYER.COMMAND_AND_SPEED */

		public G2PLAYER.COMMAND_AND_SPEED speed
		{
			get { return (G2PLAYER.COMMAND_AND_SPEED)_speed; }
			set { _speed = (int)value; }
		}
	}
}
