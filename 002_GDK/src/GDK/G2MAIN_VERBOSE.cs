namespace GDK
{
	public struct G2MAIN_VERBOSE
	{
		/// <summary>
		/// Levels rise with detail: QUIET is -1, below PANIC, and DEBUGS (7) is the most detailed.
		/// </summary>
		public enum LEVEL
		{
			QUIET = -1, // Log suppressed.
			PANIC = 0, // System is no longer operational - must corrupt.
			FATAL = 1, // A error occures and the module is terminated.
			ERRORS = 2, // The error occures and the module is kept going.
			ASSERTS = 3, // An assert reports an unexpected behavior.
			WARNING = 4, // Suspect message. Logs are explicitly required.
			INFO = 5, // Essential message. Logs are simply harmless though.
			VERBOSE = 6, // Detailed message. Logs are expected.
			DEBUGS = 7 // Trivial messages. Logs are usually waste of spaces.
		}
	}
}
