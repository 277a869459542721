/*
 * Declares the structs that describe recorded time information for a set of channels. A table of
 * 64 record-type entries, each with 256 pairs of channel extension and record type, sits alongside
 * a resolution, channel set, spot and time size. SizeConst fixes the inline array lengths used
 * when these structs are marshaled. comparer_spot orders the records by their spot.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace GDK
{
    public struct G2RECORD_TIME_INFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public G2RECORD_TYPE_INFO[] _record_type;
        public G2RECORD_TIME_INFO.RESOLUTION _resolution;
        public G2CHANNEL_SET _channels;
        public G2SPOT _spot;
        public int _time_size;

        public class comparer_spot : IComparer<G2RECORD_TIME_INFO>
        {
            public bool ascending;

            public comparer_spot()
            {
                ascending = true;
            }

            public comparer_spot(bool ascending)
            {
                this.ascending = ascending;
            }

            public int Compare(G2RECORD_TIME_INFO left, G2RECORD_TIME_INFO right)
            {
                // Ordering comes from the spot's own CompareTo. Negating the result reverses it,
                // so with ascending false a result of 1 becomes -1.
                int result = left._spot.CompareTo(right._spot);
                return ascending ? result : -result;
            }
        }

        public enum COMMAND
        {
            UNKNWON = 0,
            INIT = 1,
            BALANCE_BACKWARD = 2,
            BALANCE_FORWARD = 3,
            OVERWRITE_BACKWARD = 4,
            OVERWRITE_FORWARD = 5,
        }

        public enum DIRECTION
        {
            BACKWARD = -1,
            FORWARD = 1,
        }

        public enum RESOLUTION
        {
            MINUTE = 0,
            HOUR = 1,
            DAY = 2,
            MONTH = 3,
            SECOND = 4,
        }
    }

    public struct G2RECORD_TYPE_INFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public G2RECORD_TYPE_INFO.ELEMENT_TYPE[] _elements;

        public struct ELEMENT_TYPE
        {
            public int _channelext;
            public int _rec_type;

            public G2FRAME.FLAG record_type
            {
                // The cast does not check the range, so an integer with no named flag keeps its
                // raw number.
                get { return (G2FRAME.FLAG)_rec_type; }
            }
        }
    }
}
