using Branonor.KronoDesk.Service.Common;
using Branonor.KronoDesk.Service.Common.Settings.Enumerations;
using Branonor.KronoDesk.Service.Email.Service.Thread_Classes;
using System;
using System.Threading;

namespace Branonor.KronoDesk.Service.Email.Service
{
	/// <summary>
	/// The service's start: imports the mail of every configured account, then waits the settings' interval, for ever.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("Usage: mono EmailImportService.exe SETTINGS.json");
				return 2;
			}
			var settings = SettingsStorage_300.Load(args[0]);
			while (true)
			{
				RunOnce(settings);
				Thread.Sleep(TimeSpan.FromSeconds(settings.PollIntervalSeconds));
			}
		}

		/// <summary>
		/// Runs each account once through the importer of its application; what one account throws is logged and the others go on.
		/// </summary>
		internal static void RunOnce(SettingsStorage_300 settings)
		{
			EvtLogger.Enter();
			foreach (var app in settings.Applications)
			{
				foreach (var account in app.Accounts)
				{
					try
					{
						EvtLogger.Info($"Importing the mail of '{account.AccountEmail}' into {app.ApplicationType} at {app.ServerAppUrl}.");
						if (app.ApplicationType == ApplicationTypeEnum.Spira)
							new ProcessSpiraAccount(account, app, settings).Run();
						else
							new ProcessKronoAccount(account, app, settings).Run();
					}
					catch (Exception ex)
					{
						EvtLogger.Error(ex, $"While importing the mail of '{account.AccountEmail}'.");
					}
				}
			}
			EvtLogger.Exit();
		}
	}
}
