/*
 * Maps a file extension to a default chunk size in bytes; each listed extension gets 1048576
 * bytes, which is 1 MiB.
 */
using System.Collections.Generic;

namespace JalviRix.core.sync.constant
{
	
	/// <summary>
	/// 模块名	：JalviRix对同步文件模块封装提供的服务类库
	/// 程序名	：HWFileDefaultChunkStrategy.cs
	/// 功能概要：
	/// 文件类型->块大小(单位B)
	/// </summary>
	internal class HWFileDefaultChunkStrategy
	{
		static Dictionary<string, long> DefaultChunkSizeMap = new Dictionary<string, long>(){
			{".rvt", 1048576}, {".dwg", 1048576},{".txt", 1048576}
		};

		public static Dictionary<string, long> Get()
		{
			// Returns the shared static dictionary itself, so any change made through it is seen
			// by every later caller.
			return DefaultChunkSizeMap;
		}
	}
}
