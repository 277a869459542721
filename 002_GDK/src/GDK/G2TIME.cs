using System;
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Date and time in the recorder's local time, to the second. A zeroed value is not valid.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2TIME
	{
		public ushort _year;
		public ushort _month;
		public ushort _day;
		public ushort _hour;
		public ushort _minute;
		public ushort _second;

		/// <summary>
		/// An empty time: valid is false until the fields are set.
		/// </summary>
		public static G2TIME create()
		{
			return new G2TIME();
		}

		public bool valid
		{
			get
			{
				return _year >= 1 && _year <= 9999 && _month >= 1 && _month <= 12 &&
					_day >= 1 && _day <= DateTime.DaysInMonth(_year, _month) &&
					_hour < 24 && _minute < 60 && _second < 60;
			}
		}

		/// <summary>
		/// "yyyy-MM-dd HH:mm:ss" from the fields as they are.
		/// </summary>
		public string to_string_date_time()
		{
			return string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", _year, _month, _day, _hour, _minute, _second);
		}

		/// <summary>
		/// The result is of kind Unspecified; an invalid time gives DateTime.MinValue.
		/// </summary>
		public static explicit operator DateTime(G2TIME t)
		{
			if (!t.valid)
				return DateTime.MinValue;
			return new DateTime(t._year, t._month, t._day, t._hour, t._minute, t._second);
		}

		/// <summary>
		/// Takes the date and time fields as they are, so pass a time in the recorder's local time.
		/// Milliseconds are dropped.
		/// </summary>
		public static explicit operator G2TIME(DateTime d)
		{
			G2TIME t = new G2TIME();
			t._year = (ushort)d.Year;
			t._month = (ushort)d.Month;
			t._day = (ushort)d.Day;
			t._hour = (ushort)d.Hour;
			t._minute = (ushort)d.Minute;
			t._second = (ushort)d.Second;
			return t;
		}
	}
}
