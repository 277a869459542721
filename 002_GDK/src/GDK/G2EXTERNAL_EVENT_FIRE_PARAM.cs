using System;
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Native form of G2ExternalEventFireParam. The IntPtr strings are BSTRs and _additionalData
	/// points at pinned UTF-8 bytes, all owned by the caller (see G2ExternalEventFireParam.toParam).
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2EXTERNAL_EVENT_FIRE_PARAM
	{
		[StructLayout( LayoutKind.Sequential )]
		public struct SOURCE
		{
			public enum TYPE
			{
				TYPE_GUID = 0,
				TYPE_NI
			}

			public SByte _type; /* TYPE */
			public IntPtr _source;
			public G2NETWORK_INFO _ni; // only for TYPE_NI
			public UInt32 _num;
			public SByte _guidLevel3; /* G2GUID.GUIDLEVEL3 */
			[MarshalAs( UnmanagedType.U1 )]
			public bool _matchCase;
		}

		[StructLayout( LayoutKind.Sequential )]
		public struct EXTERNAL_ELEMENT
		{
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = 2 )]
			public SByte[] _version; // low, high
			public IntPtr _sourceID;
			public Int64 _localMsec;
			public IntPtr _additionalData;
		}

		public SOURCE _source;
		public Int32 _typeLevel1; /* G2EVENT_INFO.TYPE_LEVEL1 */
		public Int32 _typeLevel2; /* G2EVENT_INFO.TYPE_LEVEL2 */
		public IntPtr _label;
		public G2TIME _localTime;
		public EXTERNAL_ELEMENT _externalElement;
	}
}
