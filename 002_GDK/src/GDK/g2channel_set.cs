using System.Collections.Generic;

namespace GDK
{
	/// <summary>
	/// Managed set of zero-based channel (camera) numbers.
	/// </summary>
	public class g2channel_set
	{
		private List<int> _channels = new List<int>();

		public g2channel_set(params int[] channels)
		{
			foreach (int channel in channels)
				if (!_channels.Contains(channel))
					_channels.Add(channel);
		}

		/// <summary>
		/// Bit n set for channel n; channels outside 0..31 are left out.
		/// </summary>
		public uint to_uint32()
		{
			uint bits = 0;
			foreach (int channel in _channels)
				if (channel >= 0 && channel < 32)
					bits |= 1u << channel;
			return bits;
		}
	}
}
