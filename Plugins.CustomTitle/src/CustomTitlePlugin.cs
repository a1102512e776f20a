/*
 * Sets up a plugin that, once built, keeps the jump-list recent-file retriever's enabled flag in
 * step with the global settings. It then migrates a rules file from the data directory to the
 * title retriever's local rules path and writes default rules if none exist. File errors are
 * logged, not thrown, so a failed migration does not stop the plugin from loading. Dispose ends
 * the settings subscription and disposes the title retriever.
 */
using System.Collections.Generic;
using System.IO;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Plugins;
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

#pragma warning disable S1075

namespace Plugins.CustomTitle
{
	[Plugin]
	public class CustomTitlePlugin : IDisposable
	{
		private readonly CustomTitleRetreiver customTitleRetreiver;
		private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
		private readonly IDisposable settingsSubscription;
		
		public CustomTitlePlugin(
			GlobalAppSettings appSettings,
			JumpListRecentFileRetriever jumpListRecentFileRetriever,
			CustomTitleRetreiver customTitleRetreiver)
		{
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            this.customTitleRetreiver = customTitleRetreiver;
			
			// The snapshot is applied directly below, so the retriever matches current settings
			// even before any change event arrives. It also supplies the data directory for the
			// old rules file.
			var currentData = appSettings.GetSnapshot();
			settingsSubscription = appSettings.SafeSubscribe(ApplySettings);
			
			ApplySettings(currentData);
			
			MoveOldRulesFile(
				Path.Combine(currentData.DataDir(), StringTable.GetString(20154)),
				this.customTitleRetreiver.GetLocalRulesFilePath());
			// Runs after the migration, so a moved file is kept and defaults only fill an empty
			// path.
			CreateDefaultRulesFile(this.customTitleRetreiver.GetLocalRulesFilePath());
		}

		private void ApplySettings(IGlobalAppSettingsSnapshot settings)
		{
			// A missing setting reads as null and becomes false, so the jump-list retriever stays
			// off unless enabled.
			var isEnabled = settings.Get<bool?>(StringTable.GetString(20263));
			this.jumpListRecentFileRetriever.SetIsEnabled(isEnabled.GetValueOrDefault());
		}

		private void MoveOldRulesFile(string oldRulesFilePath, string rulesFilePath)
		{
			try 
			{
				if(!File.Exists(oldRulesFilePath))
					return;
				
				// An old file still holding the default text has no user rules, so it is deleted
				// instead of moved.
				if(File.ReadAllText(oldRulesFilePath) == Resource.DefaultText)
				{
					File.Delete(oldRulesFilePath);
					return;
				}
				
				if(File.Exists(rulesFilePath))
				{
					// A destination file the user has edited wins, and the old file is left where
					// it is.
					if(File.ReadAllText(rulesFilePath) != Resource.DefaultText)
						return;
					
					File.Delete(rulesFilePath);
					File.Move(oldRulesFilePath, rulesFilePath);
					return;
				}
				
				// File.Move does not create the target folder, so the folder must exist first.
				EnsureDirectoryExists(rulesFilePath);
				File.Move(oldRulesFilePath, rulesFilePath);
			} 
			catch(Exception e)
			{
				ApplicationLog.WriteError(e);
			}
		}
		
		private void CreateDefaultRulesFile(string rulesFilePath)
		{
			try
			{
				if(File.Exists(rulesFilePath))
					return;
				
				EnsureDirectoryExists(rulesFilePath);
				File.WriteAllText(rulesFilePath, Resource.DefaultText);
				ApplicationLog.WriteInfo(StringTable.GetString(20383), new object[] { rulesFilePath });
			} 
			catch(Exception e)
			{
				ApplicationLog.WriteError(e);
			}
		}

		private static void EnsureDirectoryExists(string filePath)
		{
			var directory = Path.GetDirectoryName(filePath);
			// GetDirectoryName returns null for a root path, in which case nothing is created.
			if(directory != null && !Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
		}
        
        public void Dispose()
        {
            settingsSubscription.Dispose();
            customTitleRetreiver.Dispose();
        }
    }
}
