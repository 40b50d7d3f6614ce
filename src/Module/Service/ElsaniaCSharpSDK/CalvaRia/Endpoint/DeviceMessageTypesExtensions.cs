/*
 * Lets DeviceMessageTypes values use the shared enum-member string helper, as
 * DeviceMessage.GetMessageType does.
 */
using CalvaRia.Framework;

namespace CalvaRia.Endpoint
{
    public static class DeviceMessageTypesExtensions
    {
        public static string ToEnumMemberString(this DeviceMessageTypes val)
        {
            return EnumExtensions.ToEnumMemberString(val);
        }
    }
}
