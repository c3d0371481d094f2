/*
 * Converts between enum values and their Description texts, falling back to member names.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace TorleTor.EumnExtension
{
	public static class EumnExtension
	{
		public static string GetDescription(this Enum value)
		{
			string name = value.ToString();
			// Reads inherited attributes too. A value that matches no single member, such as a
			// combination of flags, has no field, so GetField returns null and this line throws;
			// the generic overload catches that case instead.
			object[] customAttributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), inherit: true);
			if (customAttributes != null && customAttributes.FirstOrDefault() != null)
			{
				name = (customAttributes.First() as DescriptionAttribute).Description;
			}
			return name;
		}

		/// <summary>
		/// T is only constrained to struct. For a non-enum struct the field lookup usually fails,
		/// and the catch then shows a message box and returns "".
		/// </summary>
		public static string GetDescription<T>(this T value) where T : struct
		{
			try
			{
				string name = value.ToString();
				object[] customAttributes = typeof(T).GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), inherit: true);
				if (customAttributes != null && customAttributes.FirstOrDefault() != null)
				{
					name = (customAttributes.First() as DescriptionAttribute).Description;
				}
				return name;
			}
			catch (Exception ex)
			{
				MessageBox.Show("GetDescription 获取名称异常：" + ex.Message);
				return "";
			}
		}

		/// <summary>
		/// Walks public fields in declaration order and returns the first whose name or Description
		/// equals the text exactly and case-sensitively. With member A described as "Red", both "A"
		/// and "Red" return A. No match throws ArgumentException.
		/// </summary>
		public static T GetValueByDescription<T>(this string description) where T : struct
		{
			FieldInfo[] fields = typeof(T).GetFields();
			foreach (FieldInfo fieldInfo in fields)
			{
				if (fieldInfo.Name == description)
				{
					return (T)fieldInfo.GetValue(null);
				}
				DescriptionAttribute[] array = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), inherit: true);
				if (array != null && array.FirstOrDefault() != null && array.First().Description == description)
				{
					return (T)fieldInfo.GetValue(null);
				}
			}
			throw new ArgumentException($"{description} 未能找到对应的枚举.", "Description");
		}
	}
}
