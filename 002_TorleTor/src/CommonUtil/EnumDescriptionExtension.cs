/*
 * Returns the text of the DescriptionAttribute on the enum field named by the value, or an empty
 * string when that field has no such attribute.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace TorleTor.CommonUtil
{
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public class EnumDescriptionExtension
	{
		public static string GetEnumDescription(Enum item)
		{
			Type type = item.GetType();
			DescriptionAttribute descriptionAttribute = (DescriptionAttribute)Attribute.GetCustomAttribute(type.GetField(Enum.GetName(type, item)), typeof(DescriptionAttribute));
			if (descriptionAttribute != null)
			{
				return descriptionAttribute.Description;
			}
			return "";
		}
	}
}
