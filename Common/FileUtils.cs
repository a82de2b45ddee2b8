using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Branonor.KronoDesk.Service.Common
{
	/// <summary>
	/// Keeps the ids of the messages already processed, a file for each account in the program's data folder.
	/// </summary>
	public static class FileUtils
	{
		public static string DataFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

		static string idFile(int accountId) => Path.Combine(DataFolder, $"Account_{accountId}_MessageIDs.txt");

		public static List<string> ReadMessageIDsForAccount(int accountId)
		{
			EvtLogger.Enter();
			var ids = File.Exists(idFile(accountId)) ? File.ReadAllLines(idFile(accountId)).Where(l => l.Length > 0).ToList() : new List<string>();
			EvtLogger.Exit();
			return ids;
		}

		public static void SaveMessageIDsForAccount(int accountId, List<string> ids)
		{
			EvtLogger.Enter();
			Directory.CreateDirectory(DataFolder);
			File.WriteAllLines(idFile(accountId), ids);
			EvtLogger.Exit();
		}
	}
}
