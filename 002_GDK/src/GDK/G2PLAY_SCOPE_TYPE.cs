namespace GDK
{
	public struct G2PLAY_SCOPE_TYPE
	{
		/// <summary>
		/// Zero is UNDEFINED, so a zeroed value reads as unknown origin.
		/// </summary>
		public enum TYPE
		{
			UNDEFINED = 0,	// don't know
			CLIP_COPY = 1,	// clip-copy
			GOTO = 2		// requested by goto
		}
	}
}
