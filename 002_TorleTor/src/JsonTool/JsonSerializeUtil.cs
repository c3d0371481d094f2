/*
 * Saves and loads objects as indented JSON files; the config variants resolve file names against
 * the configuration directory.
 */
using TorleTor.LogTool;
using TorleTor.PathTool;
using Newtonsoft.Json;
using System;
using System.IO;

namespace TorleTor.JsonTool
{
	public static class JsonSerializeUtil
	{
		public static T DeserializeObjectFromFile<T>(string filePath) where T : new()
		{
			StreamReader streamReader = File.OpenText(filePath);
			T val = default(T);
			try
			{
				// Malformed JSON is logged and leaves val at its default, and a file containing
				// "null" also gives null. Both cases then return a new T. A missing file throws
				// from OpenText before this point.
				val = JsonConvert.DeserializeObject<T>(streamReader.ReadToEnd());
			}
			catch (Exception ex)
			{
				HwLogTool.WriteExceptionLog(ex.Message);
			}
			streamReader.Close();
			return (val != null) ? val : Activator.CreateInstance<T>();
		}

		public static void SerializeObjectToFile<T>(string filePath, T t)
		{
			string text = JsonConvert.SerializeObject(t, Formatting.Indented);
			// Serialization happens before the delete, so a serializer error leaves the old file
			// untouched.
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}
			StreamWriter streamWriter = File.CreateText(filePath);
			streamWriter.Write(text);
			streamWriter.Close();
		}

		public static void SaveConfigFile<T>(string fileName, T t)
		{
			string configDirectory = HWPathUtility.GetConfigDirectory();
			SerializeObjectToFile(Path.Combine(configDirectory, fileName), t);
		}

		public static T InitConfigFile<T>(string fileName, bool isNew = true) where T : class,new()
		{
			string configDirectory = HWPathUtility.GetConfigDirectory();
			string configFile = Path.Combine(configDirectory, fileName);
			if (File.Exists(configFile))
			{
				return DeserializeObjectFromFile<T>(configFile);
			}
			// For an absent file, isNew chooses between a fresh instance and null. Nothing is
			// written here, so SaveConfigFile must be called to persist the object.
			return isNew ? Activator.CreateInstance<T>() : null;
		}
	}
}
