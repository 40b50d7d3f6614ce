using System.ComponentModel;
using System.Runtime.Serialization;

namespace CalvaRia.Framework
{
	public static class EnumExtensions
	{
		/// <summary>
		/// Get the EnumMember string value of an enum value
		/// </summary>
		/// <exception cref="InvalidEnumArgumentException"></exception>
		public static string ToEnumMemberString<T>(this T val)
		{
			// Works only when val is a single named enum member. A combined flags value or an
			// undefined number has no field with that name, so GetField returns null.
			EnumMemberAttribute[] attributes = (EnumMemberAttribute[]) val.GetType().GetField(val.ToString())
				.GetCustomAttributes(typeof(EnumMemberAttribute), false);
			
			if (attributes.Length == 0)
			{
				throw new InvalidEnumArgumentException("No string value found");
			}
			
			// Only the first EnumMember attribute is used.
			return attributes[0].Value;
		}
	}
}
