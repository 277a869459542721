namespace GDK
{
	public struct G2SSL_STATE
	{
		/// <summary>
		/// Negative means unknown and is left out of session profiles.
		/// </summary>
		public enum TYPE
		{
			UNKNOWN = -1,
			OFF = 0,
			ON = 1
		}
	}
}
