/*
 * Pairs a display name with a channel index; both are set once in the constructor and cannot
 * change afterwards.
 */
namespace MP4Manager.App.Models
{
    public sealed class CameraItem
    {
        public CameraItem(string displayName, int channelIndex)
        {
            DisplayName = displayName;
            ChannelIndex = channelIndex;
        }

        public string DisplayName { get; }
        public int ChannelIndex { get; }
    }
}
