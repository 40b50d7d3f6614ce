/*
 * Lets AssertionType values be rendered with the shared enum-member string helper as an extension
 * method.
 */
using CalvaRia.Framework;

namespace CalvaRia.Common
{
    public static class AssertionTypeExtensions
    {
        public static string ToEnumMemberString(this AssertionType val)
        {
            return EnumExtensions.ToEnumMemberString(val);
        }
    }
}
