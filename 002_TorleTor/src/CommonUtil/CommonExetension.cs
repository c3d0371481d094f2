using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;

namespace TorleTor.CommonUtil
{
	public static class DoubleExtension
	{
		/// <summary>
		/// Tolerance is inclusive: with the default 1E-06, exactly 1E-06 counts as zero.
		/// </summary>
		public static bool IsAlmostZero(this double value, double dTol = 1E-06)
		{
			return Math.Abs(value) <= dTol;
		}

		public static bool AlmostEquals(this double value1, double value2, double dTol = 1E-06)
		{
			return (value2 - value1).IsAlmostZero(dTol);
		}

		/// <summary>
		/// Returns 0 within tolerance, otherwise -1 or 1. For example, 1.0000005 compared with 1.0
		/// gives 0.
		/// </summary>
		public static int Compare(this double value1, double value2, double dTol = 1E-06)
		{
			if (value1.AlmostEquals(value2, dTol))
			{
				return 0;
			}
			return (value1 < value2) ? (-1) : 1;
		}

		public static int GetSign(this double value, double dTol)
		{
			if (value.IsAlmostZero(dTol))
			{
				return 0;
			}
			return (value < 0.0) ? (-1) : 1;
		}

		/// <summary>
		/// Rounds half away from zero: adds 0.5 to a positive value and subtracts 0.5 from a negative
		/// one before truncating, so 2.5 gives 3, -2.5 gives -3 and -2.7 gives -3.
		/// </summary>
		public static int Round(this double value)
		{
			if (value > 0.0)
			{
				return (int)(value + 0.5);
			}
			return (int)(value - 0.5);
		}
	}
	public static class EnumTool
	{
		/// <summary>
		/// Reads only attributes declared on the field itself (inherit false). Falls back to the
		/// member name, also for a combined or undefined value, which has no field.
		/// </summary>
		public static string GetDescriptionByName<T>(this T enumItemName)
		{
			DescriptionAttribute[] array = (DescriptionAttribute[])enumItemName.GetType().GetField(enumItemName.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), inherit: false);
			if (array != null && array.Length != 0)
			{
				return array[0].Description;
			}
			return enumItemName.ToString();
		}
	}
}
