/*
 * Lets ResourceTypes values use the shared enum-member string helper as an extension method.
 */
namespace CalvaRia.Common
{
    public static class ResourceTypesExtensions
    {
        public static string ToEnumMemberString(this ResourceTypes val)
        {
            return Framework.EnumExtensions.ToEnumMemberString(val);
        }
    }
}
