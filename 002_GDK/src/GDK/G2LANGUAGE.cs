/*
 * Nests the language ID enum, with ENGLISH as the zero value.
 */
namespace GDK
{
	public struct G2LANGUAGE
	{
		public enum ID
		{
			ENGLISH = 0
		}
	}
}
