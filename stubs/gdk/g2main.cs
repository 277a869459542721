// Stands in for the recorder SDK's native library (G2ClientGDKx86.dll) and the recorder it
// connects to: the library start-up. There is no native library to load.
namespace GDK
{
	public class g2main
	{
		public static bool app_initialize(G2LANGUAGE.ID language)
		{
			return true;
		}
	}
}
