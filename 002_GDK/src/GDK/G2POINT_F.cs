/*
 * Single-precision x,y point.
 */
namespace GDK
{
	public struct G2POINT_F
	{
		public float x;
		public float y;
	}
}
