/*
 * XAML markup extension that turns an enum type into a dictionary mapping each value to its
 * Description text, so the pairs can be bound in markup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Markup;


namespace TorleTor.CommonUtil
{
	[MarkupExtensionReturnType(typeof(Dictionary<Enum, string>))]
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public class EnumValuesExtension : MarkupExtension
	{
		[ConstructorArgument("enumType")]
		public Type EnumType
		{
			get;
			set;
		}

		public EnumValuesExtension()
		{
		}

		public EnumValuesExtension(Type enumType)
		{
			EnumType = enumType;
		}

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (EnumType == null)
			{
				throw new ArgumentException("The enum type is not set");
			}

			var dic = new Dictionary<Enum, string>();
			foreach (Enum item in Enum.GetValues(EnumType))
			{
				DescriptionAttribute attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(EnumType.GetField(Enum.GetName(EnumType, item)), typeof(DescriptionAttribute));
				// Every member needs a DescriptionAttribute. For a member without one, attribute
				// is null and this line throws, which ends ProvideValue.
				dic[item] = attribute.Description;
			}
			return dic;
		}
	}
}
