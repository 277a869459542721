// Stands in for the recorder SDK's native library (G2ClientGDKx86.dll) and the recorder it
// connects to: the check of a text-in search condition (G2SEARCH_G2_TEXT_IN_SEARCH_OPTIONS_CONDITION.valid).

namespace GDK
{
	public partial class g2search_g2
	{
		/// <summary>
		/// Valid when the expression compares (an operator other than NONE), has a value to compare
		/// with, and its column and line are not negative.
		/// </summary>
		internal static bool text_in_search_condition_is_valid(ref G2SEARCH_G2_TEXT_IN_SEARCH_OPTIONS_CONDITION condition)
		{
			G2SEARCH_G2_TEXT_IN_SEARCH_OPTIONS_CONDITION.EXPRESSION exp = condition._exp;
			return exp._op > (int)G2SEARCH_G2_TEXT_IN_SEARCH_OPTIONS_CONDITION.EXPRESSION.COMPARE_TYPE.NONE
				&& exp._op <= (int)G2SEARCH_G2_TEXT_IN_SEARCH_OPTIONS_CONDITION.EXPRESSION.COMPARE_TYPE.MORE
				&& ((string)exp._value).Length > 0
				&& exp._column >= 0
				&& exp._line >= 0;
		}
	}
}
