/*
 * Exposes an ANPR plate number as the first _len characters of _plate_number.
 */
using System;

namespace GDK
{
    public struct G2EVENT_ANPR
    {
        public G2FIXED_CHAR_64 _plate_number;
        public uint _len;
        public string plate_number
        {
            get
            {
                // A _len larger than the array that to() returns throws
                // ArgumentOutOfRangeException.
                return new String(_plate_number.to(), 0, (int)_len);
            }
        }
    }
}
