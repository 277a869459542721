using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Ports and SSL state a server reports about itself. PORT_TYPE has the same indices as
	/// G2NETWORK_INFO.PORT_TYPE.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2SERVER_NETWORK_INFO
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

		public int _ssl_state;
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = (int)PORT_TYPE.MAX_PORT_INDEX )]
		public ushort[] _ports;

		public G2SSL_STATE.TYPE SSL_state { get { return (G2SSL_STATE.TYPE)_ssl_state; } }

		/// <summary>
		/// 0 when the port is not known.
		/// </summary>
		public int get_port(PORT_TYPE type)
		{
			return _ports == null ? 0 : _ports[(int)type];
		}
	}
}
