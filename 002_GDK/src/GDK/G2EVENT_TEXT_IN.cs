/*
 * Carries one piece of text input with its transaction stage, system id, bad flag and data buffer.
 */
using System.Runtime.InteropServices;

namespace GDK
{
    public struct G2EVENT_TEXT_IN
    {
        public int _transaction;
        public int _system_id;
        /// <summary>
        /// Marshalled as a single byte, not the default four-byte Win32 BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool _bad;
        public G2FIXED_BUF_256 _data;

        public TRANSACTION transaction
        {
            get {
                return (TRANSACTION)_transaction;
            }
        }

        /// <summary>
        /// Numbered from 0 in declaration order, so TRANSACTION_COMPLETE is 3.
        /// </summary>
        public enum TRANSACTION
        {
            TRANSACTION_BEGIN,
            TRANSACTION_CONTINUE,
            TRANSACTION_END,
            TRANSACTION_COMPLETE
        };
    };
}
