namespace GDK
{
	public struct G2CLIPCOPY_STATUS
	{
		/// <summary>
		/// NOT_COMPLETED means measuring is still running; ask for the size again later.
		/// </summary>
		public enum TYPE
		{
			NOT_COMPLETED = 0,
			FULL_COPIABLE = 1,
			PARTIAL_COPIABLE = 2,
			NOT_COPIABLE = 3
		}
	}
}
