using UnityEngine;
using UnityEngine.Networking;
using System.Linq;
using System.Collections.Generic;
using System;
using System.IO;

namespace Beldenix {
	/// <summary>
	/// Keeps the list of cached files and when each was added, in a list file inside the temporary
	/// cache folder. A null cachedList means the list has not been loaded yet.
	/// </summary>
	internal static class FileCaching
	{
		internal static Dictionary<string, int> cachedList = null;
		/// <summary>
		/// Runs the folder setup and list load only once; later calls return true straight away
		/// while cachedList is set.
		/// </summary>
		internal static bool PrepareCacheFolder()
		{
			if (cachedList != null)
			{
				return true;
			}

			string path = GetCacheFolder();
			if (path == null)
			{
				// temporary cache folder path is null; cannot cache videos
				return false;
			}

			// create cache folder if it does not exist
			try
			{
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
			}
			catch (Exception) {
				// Could not create directory; cannot cache files
				return false;
			}

			// With its default argument, this load deletes every listed file still on disk and
			// starts with an empty list.
			return ReadCachedList();
		}

		internal static string GetCacheFolder()
		{
			if (Application.temporaryCachePath != null)
			{
				return Path.Combine(Application.temporaryCachePath, "BeldenixFileCache");
			}
			return null;
		}

		internal static bool AddFileToCache(string fileName)
		{
			if (PrepareCacheFolder())
			{
				// Every add rewrites the whole list file.
				cachedList[fileName] = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(); // save cache time
				return WriteCachedList();
			}
			return false;
		}

		internal static void DeleteFileFromCache(string fileName)
		{
			// The list entry is removed even if deleting the file failed. The list is rewritten
			// only when the name was actually in it.
			if (PrepareCacheFolder())
			{
				try
				{
					// delete the file
					string cacheFolder = GetCacheFolder();
					string filePath = Path.Combine(cacheFolder, fileName);
					if (File.Exists(filePath))
					{
						File.Delete(filePath);
					}
				}
				catch (Exception) {
					// could not delete file; ignore this issue
				}

				// update cache list state
				if (cachedList.ContainsKey(fileName))
				{
					cachedList.Remove(fileName);
					WriteCachedList();
				}
			}
		}

		/// <summary>
		/// Each line is "time path", split at the first space, so paths may contain spaces. With
		/// clearCache true, every listed file that exists is deleted and the list ends empty. With
		/// false, only entries whose file still exists are kept. A line that does not parse stops
		/// the read, and entries read before it are kept.
		/// </summary>
		internal static bool ReadCachedList(bool clearCache = true)
		{
			string cacheFolder = GetCacheFolder();
			if (cacheFolder == null)
			{
				return false;
			}
			string listFilePath = Path.Combine(cacheFolder, "_beldenixCachedList");

			Dictionary<string, int> list = null; // read list contents into this variable
			try
			{
				if (File.Exists(listFilePath))
				{
					string text = File.ReadAllText(listFilePath);
					string[] splitLines = text.Split('\n');
					foreach (string line in splitLines)
					{
						// 1650074256 path/to/12f3df7a0_317.mp4
						string trimmedLine = line.Trim();

						int sep = trimmedLine.IndexOf(' ');
						if (sep != -1)
						{
							int cacheTime = int.Parse(trimmedLine.Substring(0, sep));
							string path = line.Substring(sep + 1);

							if (list == null)
							{
								list = new Dictionary<string, int>();
							}

							string filePath = Path.Combine(cacheFolder, path);
							if (File.Exists(filePath))
							{
								if (clearCache)
								{
									File.Delete(filePath);
								}
								else
								{
									list[path] = cacheTime;
								}
							}
						}
					}
				}
			}
			catch (Exception) {
				// could not read cache list, cache state may be broken
				// ignore and move on
			}
			// A missing or unreadable list file still counts as loaded, with an empty list.
			if (list == null)
			{
				list = new Dictionary<string, int>();
			}
			cachedList = list;
			return true;
		}

		internal static bool WriteCachedList()
		{
			try {
				List<string> lines = new List<string>();
				foreach (KeyValuePair<string, int> pair in cachedList)
				{
					// Writes the same "time path" layout that ReadCachedList parses.
					lines.Add(pair.Value + " " + pair.Key);
				}
				string text = string.Join("\n", lines);
				string cacheFolder = GetCacheFolder();
				if (cacheFolder != null)
				{
					if (!Directory.Exists(cacheFolder))
					{
						Directory.CreateDirectory(cacheFolder);
					}
					string listFilePath = Path.Combine(cacheFolder, "_beldenixCachedList");
					File.WriteAllText(listFilePath, text);
				}
				else
				{
					// cache folder null, cannot save cache list
					return false;
				}

			} catch (Exception) {
				// could not save cache list, cache state may be broken
				// ignore and move on
				return false;
			}
			
			return true;
		}
	} // end FileCaching
}
