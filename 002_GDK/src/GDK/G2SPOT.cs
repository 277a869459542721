using System;
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// A position in the recording: a second and the milliseconds into it.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2SPOT : IComparable<G2SPOT>, IEquatable<G2SPOT>
	{
		public G2TIME _time;
		public uint _tick; // milliseconds within _time's second

		public static readonly G2SPOT INVALID_SPOT = create();

		/// <summary>
		/// An invalid spot (empty time).
		/// </summary>
		public static G2SPOT create()
		{
			return new G2SPOT();
		}

		public bool valid
		{
			get
			{
				return _time.valid;
			}
		}

		/// <summary>
		/// Orders by time, then tick. Invalid spots sort first.
		/// </summary>
		public int CompareTo(G2SPOT other)
		{
			int result = ((DateTime)_time).CompareTo((DateTime)other._time);
			return result != 0 ? result : _tick.CompareTo(other._tick);
		}

		public bool Equals(G2SPOT other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			return obj is G2SPOT && Equals((G2SPOT)obj);
		}

		public override int GetHashCode()
		{
			return ((DateTime)_time).GetHashCode() ^ (int)_tick;
		}

		public static bool operator ==(G2SPOT lhs, G2SPOT rhs)
		{
			return lhs.CompareTo(rhs) == 0;
		}

		public static bool operator !=(G2SPOT lhs, G2SPOT rhs)
		{
			return !(lhs == rhs);
		}
	}
}
