/*
 * Checks whether the current user is an administrator by running a shell command through cmd.exe
 * and searching its captured standard output for the user name.
 */
using System;
using System.Diagnostics;


namespace TorleTor.CommonUtil
{
	public class AdminUtil
	{
		public static bool isAdmin()
		{
			if (runcmd("net localgroup administrators").IndexOf(Environment.UserName) >= 0)
			{
				return true;
			}
			return false;
		}

		private static string runcmd(string command)
		{
			using (Process process = new Process())
			{
				process.StartInfo.FileName = "cmd.exe";
				process.StartInfo.Arguments = "/c " + command;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardInput = true;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.RedirectStandardError = true;
				process.StartInfo.CreateNoWindow = true;
				process.Start();
				// Blocks until the command closes its output. Only standard output is returned,
				// and the process exit code plays no part.
				return process.StandardOutput.ReadToEnd();
			}
		}
	}
}
