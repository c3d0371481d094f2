/*
 * Lets enum fields carry a number through DoubleAttribute and reads it back for a given value,
 * using the shared default when the field has no attribute.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace TorleTor.CommonUtil
{
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public class EnumDoubleExtension
	{
		public static double GetEnumDoubleValue(Enum item)
		{
			Type type = item.GetType();
			DoubleAttribute doubleAttribute = (DoubleAttribute)Attribute.GetCustomAttribute(type.GetField(Enum.GetName(type, item)), typeof(DoubleAttribute));
			if (doubleAttribute != null)
			{
				return doubleAttribute.DoubleValue;
			}
			return DoubleAttribute.DefaultValue;
		}
	}

	[AttributeUsage(AttributeTargets.All)]
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public class DoubleAttribute : Attribute
	{
		/// <summary>
		/// Mutable static value. Both the parameterless constructor and the lookup fallback read it
		/// when they run, so changing it alters later results.
		/// </summary>
		public static double DefaultValue = 22.0;

		protected double m_DoubleValue
		{
			get;
			set;
		}

		public virtual double DoubleValue => m_DoubleValue;

		public DoubleAttribute()
		{
			m_DoubleValue = DefaultValue;
		}

		public DoubleAttribute(double value)
		{
			m_DoubleValue = value;
		}
	}
}
