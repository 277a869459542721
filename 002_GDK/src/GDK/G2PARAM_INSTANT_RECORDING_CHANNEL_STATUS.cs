/*
 * Carries a native list pointer, its length and a raw result, which the result getter casts to
 * G2INSTANT_RECORDING_RESULT.TYPE.
 */
using System;

namespace GDK
{
    public struct G2PARAM_INSTANT_RECORDING_CHANNEL_STATUS
    {
        public IntPtr _list;
        public uint _len;
        public uint _result;

        public G2INSTANT_RECORDING_RESULT.TYPE result {
            get { return (G2INSTANT_RECORDING_RESULT.TYPE)_result; }
        }
    };
}
