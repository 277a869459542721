// Stands in for the recorder SDK's native library (G2ClientGDKx86.dll) and the recorder it
// connects to: the library start-up. There is no native library to load; the language is kept.
namespace GDK
{
	public class g2main
	{
		static G2LANGUAGE.ID _language;

		public static bool app_initialize(G2LANGUAGE.ID language)
		{
			_language = language;
			return true;
		}
	}
}
