using System.Runtime.InteropServices;

namespace GDK
{
	public partial struct G2COLOR
	{
		/// <summary>
		/// One-byte tag that every colour struct puts first, like G2SHAPE.BASE.
		/// </summary>
		[StructLayout( LayoutKind.Sequential )]
		public struct BASE
		{
			public sbyte _type;
		}
	}
}
