using System.Security.Cryptography;
using System.Text;


namespace TorleTor.CommonUtil
{
	public class HWMD5
	{
		/// <summary>
		/// One shared MD5 instance. It is not thread-safe, so ComputeHash calls on it take a lock.
		/// </summary>
		private static MD5 md5 = MD5.Create();

		private HWMD5()
		{
		}

		public static string HashString(string sourceString)
		{
			return HashString(Encoding.UTF8, sourceString);
		}

		/// <summary>
		/// Lower-case hex, two digits per byte. This differs in case and encoding from getHash in
		/// HWHardwareCodeUtil, so the two never match.
		/// </summary>
		public static string HashString(Encoding encode, string sourceString)
		{
			byte[] array;
			lock (md5)
			{
				array = md5.ComputeHash(encode.GetBytes(sourceString));
			}
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < array.Length; i++)
			{
				stringBuilder.Append(array[i].ToString("x2"));
			}
			return stringBuilder.ToString();
		}
	}
}
