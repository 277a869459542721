/*
 * Holds one captured frame: its channel, stream, device time, frame and decoder types, raw payload
 * and picture size, plus read-only properties that classify the frame as video, audio or key frame
 * and turn the device time into a DateTime.
 */
using System;
using GDK;

namespace tester_app_mp4_exporter
{
    internal sealed class CapturedFrame
    {
        public int Channel;
        public int StreamId;
        public G2FRAME.TYPE FrameType;
        public G2DECODER_CODEC.TYPE DecoderType;
        public G2TIME DeviceTime;
        public G2SPOT Spot;
        public G2FRAME FrameTemplate;
        public byte[] Payload;
        public ushort Width;
        public ushort Height;

        public bool IsVideo
        {
            get
            {
                // Five frame types count as video, and only I_FRAME counts as a key frame, so
                // IsKeyFrame being true implies IsVideo is true.
                return FrameType == G2FRAME.TYPE.I_FRAME ||
                       FrameType == G2FRAME.TYPE.P_FRAME ||
                       FrameType == G2FRAME.TYPE.B_FRAME ||
                       FrameType == G2FRAME.TYPE.X_FRAME ||
                       FrameType == G2FRAME.TYPE.X2_FRAME;
            }
        }

        public bool IsAudio
        {
            get { return FrameType == G2FRAME.TYPE.AUDIO; }
        }

        public bool IsKeyFrame
        {
            get { return FrameType == G2FRAME.TYPE.I_FRAME; }
        }

        public DateTime DeviceDateTime
        {
            get { return (DateTime)DeviceTime; }
        }
    }
}
