using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// The camera a player falls back to when it has to roll back.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2ROLLBACK_INFO
	{
		public int _camera;

		public G2ROLLBACK_INFO(int camera)
		{
			_camera = camera;
		}
	}
}
