/*
 * Holds a connection target in native layout: the address and credentials marshal as fixed-length
 * Unicode strings, and the ports as an inline ushort array sized by PORT_TYPE.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Where and as whom to connect. _ports is indexed by PORT_TYPE; set_port creates it.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
	public struct G2NETWORK_INFO
	{
		public enum PORT_TYPE
		{
			MIN_PORT_INDEX = 0, // admin
			WATCH_PORT,
			SEARCH_PORT,
			WEB_PORT,
			RTSP_PORT,
			MAX_PORT_INDEX
		}

		[MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )]
		public string _address;
		[MarshalAs( UnmanagedType.ByValTStr, SizeConst = 64 )]
		public string _user_id;
		[MarshalAs( UnmanagedType.ByValTStr, SizeConst = 64 )]
		public string _password;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)PORT_TYPE.MAX_PORT_INDEX )]
		public ushort[] _ports;

		public void set_port(PORT_TYPE type, int port)
		{
			if (_ports == null)
				_ports = new ushort[(int)PORT_TYPE.MAX_PORT_INDEX];
			// The cast keeps the low 16 bits, so 70000 is stored as 4464; a type at or past
			// MAX_PORT_INDEX throws.
			_ports[(int)type] = (ushort)port;
		}
	}
}
