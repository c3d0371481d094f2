/*
 * Builds a machine fingerprint. WMI queries for the CPU, disks, motherboard, BIOS and video
 * controllers each produce a sorted, lower-cased text block. The blocks are joined with newlines
 * and hashed with MD5 into an uppercase hex code. The joined text and the code are cached in
 * static fields behind double-checked locks, so after a successful build the queries do not run
 * again in the process. Helpers also return the machine name and a local IP address, and switch
 * off the FIPS algorithm policy in the registry.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TorleTor.CommonUtil
{
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public class HWHardwareCodeUtil
	{
		private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


		/// <summary>
		/// Cached joined hardware text; null or blank means it is not built yet. A failed build
		/// leaves it unset, so the next call queries WMI again.
		/// </summary>
		private static string _hardInfo;

		private static readonly object locker4HardInfo = new object();

		/// <summary>
		/// Cached hardware code. A failure stores "unknown", and that value is then returned for
		/// the rest of the process.
		/// </summary>
		private static string _hardCode;

		private static readonly object locker4HardCode = new object();

		/// <summary>
		/// Empty means the machine name has not been read yet.
		/// </summary>
		private static string _computername = "";

		/// <summary>
		/// 关闭FIPS合规性
		/// </summary>
		public static void DisableFips()
		{
			try
			{
				// Opening HKLM for writing normally needs elevation. Without it the call fails and
				// the catch below only logs the error.
				RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy", writable: true);
				if (registryKey == null)
				{
					return;
				}
				object value = registryKey.GetValue("Enabled");
				// Only a present value other than "0" is rewritten, as DWORD 0; a missing value
				// stays missing.
				if (value != null && value.ToString() != "0")
				{
					registryKey.SetValue("Enabled", 0, RegistryValueKind.DWord);
				}
				registryKey.Close();
			}
			catch (Exception ex)
			{
				log.Error("DisableFips() error:", ex);
			}
		}

		/// <summary>
		/// 取得设备名
		/// </summary>
		public static string getComputerName()
		{
			if (!string.IsNullOrEmpty(_computername))
			{
				return _computername;
			}
			string machineName = Environment.MachineName;
			// Round trip through GBK: characters GBK cannot encode come back as '?', so the cached
			// name holds only what GBK can represent.
			byte[] bytes = Encoding.GetEncoding("GBK").GetBytes(machineName);
			_computername = Encoding.GetEncoding("GBK").GetString(bytes);
			return _computername;
		}

		/// <summary>
		/// Runs the synchronous computation on a thread-pool thread, so an awaiting UI caller is
		/// not blocked by the WMI queries.
		/// </summary>
		public static async Task<string> getHardwareCodeAsync()
		{
			return await Task.Run(delegate
			{
				return getHardwareCode();
			});
		}

		public static string getHardwareCode()
		{
			// Double-checked lock. The outer test skips locking once a code is cached; the inner
			// test stops two threads that arrive together from both building it.
			if (string.IsNullOrEmpty(_hardCode) || string.IsNullOrWhiteSpace(_hardCode))
			{
				try
				{
					Monitor.Enter(locker4HardCode);
					if (string.IsNullOrEmpty(_hardCode) || string.IsNullOrWhiteSpace(_hardCode))
					{
						// If getHardwareInfo failed and returned an empty string, the hash of that
						// empty text is still cached here as the code.
						_hardCode = getHash(getHardwareInfo());
					}
				}
				catch (Exception ex)
				{
					log.Error("生成硬件码发生异常：", ex);
					// The message box appears on the calling thread, which is a pool thread when
					// called through getHardwareCodeAsync.
					MessageBox.Show("HardwareCode Error!");
					_hardCode = "unknown";
				}
				finally
				{
					Monitor.Exit(locker4HardCode);
				}
			}
			return _hardCode;
		}

		private static async Task<string> getHardwareInfoAsync()
		{
			return await Task.Run(delegate
			{
				return getHardwareInfo();
			});
		}

		private static string getHardwareInfo()
		{
			if (string.IsNullOrEmpty(_hardInfo) || string.IsNullOrWhiteSpace(_hardInfo))
			{
				try
				{
					Monitor.Enter(locker4HardInfo);
					if (string.IsNullOrEmpty(_hardInfo) || string.IsNullOrWhiteSpace(_hardInfo))
					{
						// Fixed block order: CPU, disk, motherboard, BIOS, video, separated by
						// "\n". Changing the order, a separator or any property list changes every
						// machine's code. getMacInfo is not part of it, so network adapters do not
						// affect the code.
						_hardInfo = string.Concat(getCPUInfo(), "\n", getDiskInfo(), "\n", getMotherboardInfo(), "\n", getBiosInfo(), "\n", getPrimaryVideoControllerInfo());
					}
					// Returning inside try still runs the finally block, so the lock is released
					// before the caller gets the text.
					return _hardInfo;
				}
				catch (Exception)
				{
					// Any failure returns an empty string without caching it.
					MessageBox.Show("获取硬件信息发生异常2");
					return "";
				}
				finally
				{
					Monitor.Exit(locker4HardInfo);
				}
			}
			return _hardInfo;
		}

		/// <summary>
		/// 取得设备CPU信息
		/// </summary>
		private static string getCPUInfo()
		{
			string pathStr = "Win32_Processor";
			string[] array = new string[5]
			{
				"UniqueId",
				"ProcessorId",
				"Name",
				"Manufacturer",
				"MaxClockSpeed"
			};
			// Each instance becomes "Prop=value||" for every listed property in order. Values are
			// trimmed and lower-cased, and null or blank values become empty. Example:
			// "UniqueId=||ProcessorId=abc||Name=cpu x||Manufacturer=vendor||MaxClockSpeed=3600||".
			List<string> list = new List<string>();
			ManagementClass managementClass = new ManagementClass(pathStr);
			ManagementObjectCollection instances = managementClass.GetInstances();
			foreach (ManagementObject item in instances)
			{
				string text = "";
				string[] array2 = array;
				foreach (string text2 in array2)
				{
					string text3 = text2.Trim();
					object obj = item[text3];
					string text4 = ((obj == null) ? "" : obj.ToString());
					if (string.IsNullOrEmpty(text4) || string.IsNullOrWhiteSpace(text4))
					{
						text4 = "";
					}
					else
					{
						text4 = text4.Trim().ToLower();
					}
					text = text + text3 + "=" + text4 + "||";
				}
				list.Add(text);
			}
			// Sorting makes the block independent of the order in which WMI returns instances.
			// Each entry is then appended after the prefix followed by "**". No instances yields
			// just "CPU::".
			list.Sort();
			string text5 = "CPU::";
			foreach (string item2 in list)
			{
				text5 = text5 + item2 + "**";
			}
			return text5;
		}

		/// <summary>
		/// 取得设备硬盘信息
		/// </summary>
		private static string getDiskInfo()
		{
			string pathStr = "Win32_DiskDrive";
			string[] array = new string[5]
			{
				"Model",
				"SerialNumber",
				"Signature",
				"TotalHeads",
				"Manufacturer"
			};
			List<string> list = new List<string>();
			ManagementClass managementClass = new ManagementClass(pathStr);
			ManagementObjectCollection instances = managementClass.GetInstances();
			foreach (ManagementObject item in instances)
			{
				object obj = item["MediaType"];
				string text = ((obj == null) ? "unknown" : obj.ToString());
				obj = item["Model"];
				string text2 = ((obj == null) ? "unknown" : obj.ToString());
				// Skips drives whose MediaType is removable or external media, or whose Model
				// contains "usb", so plugging in a USB drive does not change the code. A missing
				// MediaType becomes "unknown" and the drive is kept.
				if (!(text.Trim().ToLower()?.Equals("Removable Media"?.ToLower()) ?? false) && !(text.Trim().ToLower()?.Equals("External hard disk media"?.ToLower()) ?? false) && !(text2.Trim().ToLower()?.Contains("usb") ?? false))
				{
					string text3 = "";
					string[] array2 = array;
					foreach (string text4 in array2)
					{
						string text5 = text4.Trim();
						obj = item[text5];
						string text6 = ((obj == null) ? "" : obj.ToString());
						if (string.IsNullOrEmpty(text6) || string.IsNullOrWhiteSpace(text6))
						{
							text6 = "";
						}
						else
						{
							text6 = text6.Trim().ToLower();
						}
						text3 = text3 + text5 + "=" + text6 + "||";
					}
					list.Add(text3);
				}
			}
			list.Sort();
			string text7 = "硬盘::";
			foreach (string item2 in list)
			{
				text7 = text7 + item2 + "**";
			}
			return text7;
		}

		/// <summary>
		/// 取得主板信息
		/// </summary>
		private static string getMotherboardInfo()
		{
			string pathStr = "Win32_BaseBoard";
			string[] array = new string[4]
			{
				"Model",
				"SerialNumber",
				"Name",
				"Manufacturer"
			};
			List<string> list = new List<string>();
			ManagementClass managementClass = new ManagementClass(pathStr);
			ManagementObjectCollection instances = managementClass.GetInstances();
			foreach (ManagementObject item in instances)
			{
				string text = "";
				string[] array2 = array;
				foreach (string text2 in array2)
				{
					string text3 = text2.Trim();
					object obj = item[text3];
					string text4 = ((obj == null) ? "" : obj.ToString());
					if (string.IsNullOrEmpty(text4) || string.IsNullOrWhiteSpace(text4))
					{
						text4 = "";
					}
					else
					{
						text4 = text4.Trim().ToLower();
					}
					text = text + text3 + "=" + text4 + "||";
				}
				list.Add(text);
			}
			list.Sort();
			string text5 = "主板::";
			foreach (string item2 in list)
			{
				text5 = text5 + item2 + "**";
			}
			return text5;
		}

		/// <summary>
		/// 取得BIOS信息
		/// </summary>
		private static string getBiosInfo()
		{
			string pathStr = "Win32_BIOS";
			string[] array = new string[6]
			{
				"Manufacturer",
				"SMBIOSBIOSVersion",
				"IdentificationCode",
				"SerialNumber",
				"ReleaseDate",
				"Version"
			};
			List<string> list = new List<string>();
			ManagementClass managementClass = new ManagementClass(pathStr);
			ManagementObjectCollection instances = managementClass.GetInstances();
			foreach (ManagementObject item in instances)
			{
				string text = "";
				string[] array2 = array;
				foreach (string text2 in array2)
				{
					string text3 = text2.Trim();
					object obj = item[text3];
					string text4 = ((obj == null) ? "" : obj.ToString());
					if (string.IsNullOrEmpty(text4) || string.IsNullOrWhiteSpace(text4))
					{
						text4 = "";
					}
					else
					{
						text4 = text4.Trim().ToLower();
					}
					text = text + text3 + "=" + text4 + "||";
				}
				list.Add(text);
			}
			list.Sort();
			string text5 = "BIOS::";
			foreach (string item2 in list)
			{
				text5 = text5 + item2 + "**";
			}
			return text5;
		}

		/// <summary>
		/// 取得网卡信息
		/// </summary>
		private static string getMacInfo()
		{
			string pathStr = "Win32_NetworkAdapterConfiguration";
			string[] array = new string[2]
			{
				"MACAddress",
				"IPEnabled"
			};
			List<string> list = new List<string>();
			ManagementClass managementClass = new ManagementClass(pathStr);
			ManagementObjectCollection instances = managementClass.GetInstances();
			foreach (ManagementObject item in instances)
			{
				// Keeps adapters whose IPEnabled text, trimmed and lower-cased, is anything other
				// than "false".
				if (!item["IPEnabled"].ToString().Trim().ToLower()?.Equals("false") ?? false)
				{
					string text = "";
					string[] array2 = array;
					foreach (string text2 in array2)
					{
						string text3 = text2.Trim();
						object obj = item[text3];
						string text4 = ((obj == null) ? "" : obj.ToString());
						if (string.IsNullOrEmpty(text4) || string.IsNullOrWhiteSpace(text4))
						{
							text4 = "";
						}
						else
						{
							text4 = text4.Trim().ToLower();
						}
						text = text + text3 + "=" + text4 + "||";
					}
					list.Add(text);
				}
			}
			list.Sort();
			string text5 = "网卡::";
			foreach (string item2 in list)
			{
				text5 = text5 + item2 + "**";
			}
			return text5;
		}

		/// <summary>
		/// 取得主显卡信息
		/// </summary>
		private static string getPrimaryVideoControllerInfo()
		{
			string pathStr = "Win32_VideoController";
			string[] array = new string[2]
			{
				"Name",
				"DriverVersion"
			};
			List<string> list = new List<string>();
			ManagementClass managementClass = new ManagementClass(pathStr);
			ManagementObjectCollection instances = managementClass.GetInstances();
			foreach (ManagementObject item in instances)
			{
				// Adapters without a Name are skipped, and so is the remote display adapter, so a
				// remote desktop session does not change the code.
				object obj = item["Name"];
				if (obj == null)
				{
					log.Warn("检测到显卡的name属性为null，则跳过，不参与硬件码的计算！");
					continue;
				}
				if (obj.ToString()?.ToLower() == "Microsoft Remote Display Adapter".Trim().ToLower())
				{
					log.Warn("$$检测到是远程虚拟显卡，则跳过，不参与硬件码的计算！");
					continue;
				}
				string text = "";
				string[] array2 = array;
				foreach (string text2 in array2)
				{
					string text3 = text2.Trim();
					obj = item[text3];
					string text4 = ((obj == null) ? "" : obj.ToString());
					if (string.IsNullOrEmpty(text4) || string.IsNullOrWhiteSpace(text4))
					{
						text4 = "";
					}
					else
					{
						text4 = text4.Trim().ToLower();
					}
					text = text + text3 + "=" + text4 + "||";
				}
				list.Add(text);
			}
			list.Sort();
			string text5 = "PrimaryVideoController::";
			foreach (string item2 in list)
			{
				text5 = text5 + item2 + "**";
			}
			return text5;
		}

		/// <summary>
		/// 字符串加密，转为32位大写的Hash MD5 码
		/// </summary>
		private static string getHash(string s)
		{
			try
			{
				MD5CryptoServiceProvider mD5CryptoServiceProvider = new MD5CryptoServiceProvider();
				// ASCIIEncoding turns every non-ASCII character into '?', including the Chinese
				// block prefixes, so such characters do not distinguish inputs.
				byte[] bytes = new ASCIIEncoding().GetBytes(s);
				return getHexString(mD5CryptoServiceProvider.ComputeHash(bytes));
			}
			catch (Exception ex)
			{
				log.Error("获取Hash异常:", ex);
				MessageBox.Show("GetHash Error");
				return "unknown";
			}
		}

		/// <summary>
		/// 取得16进制字符串
		/// </summary>
		private static string getHexString(byte[] bt)
		{
			// Two uppercase hex digits per byte, high nibble first: 0x3A gives "3A", because a
			// nibble n from 10 to 15 becomes char 65 + n - 10. A 16-byte MD5 gives 32 characters.
			string text = (string.Empty);
			for (int i = 0; i < bt.Length; i++)
			{
				byte b = bt[i];
				int num = b & 0xF;
				int num2 = ((b >> 4) & 0xF);
				if (num2 > 9)
				{
					text += (char)(num2 - 10 + 65);
				}
				else
				{
					text += num2.ToString();
				}
				if (num > 9)
				{
					text += (char)(num - 10 + 65);
				}
				else
				{
					text += num.ToString();
				}
				// text ?? "" leaves text unchanged, so no separators appear between byte pairs.
				if (i + 1 != bt.Length && (i + 1) % 2 == 0)
				{
					text = text ?? "";
				}
			}
			return text;
		}

		public static string getIP()
		{
			string text = "";
			try
			{
				// Takes the first IPv4 address in the host's DNS entry. With none, it takes the
				// first address of any family. An empty list or any exception gives "".
				IPAddress[] addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
				if (addressList != null && addressList.Length != 0)
				{
					IPAddress[] array = addressList;
					foreach (IPAddress iPAddress in array)
					{
						if (iPAddress.AddressFamily == AddressFamily.InterNetwork)
						{
							text = iPAddress.ToString();
							break;
						}
					}
					if (text.Equals(""))
					{
						text = addressList[0].ToString();
					}
				}
				else
				{
					text = "";
				}
				return text;
			}
			catch (Exception ex)
			{
				log.Error("获取IP异常：", ex);
				text = "";
				return text;
			}
		}
	}
}
