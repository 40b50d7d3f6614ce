/*
 * Lets ResolutionType values use the shared enum-member string helper as an extension method.
 */
using CalvaRia.Framework;

namespace CalvaRia.Common
{
    public static class ResolutionTypeExtensions
    {
        public static string ToEnumMemberString(this ResolutionType val)
        {
            return EnumExtensions.ToEnumMemberString(val);
        }
    }
}
