using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TorleTor.Reflection
{
	/// <summary>
	/// 反射调用的统一入口
	/// </summary>
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public static class HWReflectionProxy
	{
		public static FieldInfo GetField(Type type, string name)
		{
			return type.GetField(name);
		}

		/// <summary>
		/// Returns null when the member has no attribute of that type.
		/// </summary>
		public static Attribute GetCustomAttribute(MemberInfo member, Type attributeType)
		{
			return Attribute.GetCustomAttribute(member, attributeType);
		}

		/// <summary>
		/// The full path of the TorleTor assembly file.
		/// </summary>
		public static string GetExecutingAssemblyLocation()
		{
			return Assembly.GetExecutingAssembly().Location;
		}

		/// <summary>
		/// The type that declares the method calling this one.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Type GetCurrentMethodDeclaringType()
		{
			return new StackFrame(1, false).GetMethod().DeclaringType;
		}
	}
}
