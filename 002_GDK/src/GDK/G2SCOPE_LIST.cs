using System;
using System.Runtime.InteropServices;

namespace GDK
{
	public struct G2SCOPE_LIST
	{
		public IntPtr _scopes;
		public uint _len;

		/// <summary>
		/// Copies _len native scopes into a new array. When _len is 0 the pointer is never read.
		/// </summary>
		public G2SCOPE[] to()
		{
			G2SCOPE[] arr = new G2SCOPE[_len];
			for (int i = 0; i < arr.Length; i++)
			{
				IntPtr ptr = new IntPtr(_scopes.ToInt64() + i * Marshal.SizeOf(typeof(G2SCOPE)));
				arr[i] = (G2SCOPE)Marshal.PtrToStructure(ptr, typeof(G2SCOPE));
			}
			return arr;
		}
	}
}
