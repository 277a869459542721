using System;
using System.Runtime.InteropServices;

namespace GDK
{
    /// <summary>
    /// HTTP 서비스를 위한 Header를 정의한다.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct G2REST_API_HEADERS
    {
        /// <summary>
        /// 멤버 A
        /// </summary>
        public IntPtr _ptr;

        /// <summary>
        /// 멤버 B
        /// </summary>
        public uint _len;
        /// <summary>
        /// Header의 기본 구조
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HEADER
        {
            /// <summary>
            /// 멤버 A
            /// </summary>
            public G2STRING_VL _key;

            /// <summary>
            /// 멤버 B
            /// </summary>
            public G2STRING_VL _value;
            #region 정적 특성
            /// <summary>
            /// Type 특성
            /// </summary>
            public static Type Type
            {
                // This lets callers pass the header type to Marshal methods without writing typeof
                // at each call.
                get { return typeof(HEADER); }
            }

            /// <summary>
            /// Size 특성
            /// </summary>
            public static int Size
            {
                // Marshal.SizeOf gives the unmanaged size, which depends on how G2STRING_VL is
                // marshalled and can differ from the managed size. It is recomputed on every
                // access.
                get { return Marshal.SizeOf(typeof(HEADER)); }
            }
            #endregion
        }
    }
}
