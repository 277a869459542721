namespace GDK
{
	public struct G2FEN_CONNECTION
	{
		/// <summary>
		/// NONE (0) is left out of session profiles.
		/// </summary>
		public enum TYPE
		{
			NONE = 0
		}
	}
}
