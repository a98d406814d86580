/*
 * Static entry points for a mod menu: GetMenuInfo returns JSON that names this plugin and lists
 * its apply policies, and the other members pass opening, closing, the open state and per-setting
 * policy queries to SettingsUI.
 */
using System;
using BepInEx.Configuration;
using Newtonsoft.Json;
using ValheimUnified;

namespace Welvotra
{
	public static class ModMenuApi
	{
		public static string GetMenuInfo()
		{
			return JsonConvert.SerializeObject(new
			{
				Api = 1,
				Publisher = "Welvotra",
				Id = "welvotra.valheimunified",
				Name = "ValheimUnified",
				Version = "0.12.5",
				ApplyPolicies = new[] { "Live", "WorldRestart", "GameRestart" }
			});
		}

		public static void OpenSettings(Action onClosed)
		{
			SettingsUI.Open(onClosed);
		}

		public static void CloseSettings()
		{
			SettingsUI.Reset();
		}

		public static bool IsSettingsOpen
		{
			get { return SettingsUI.IsOpen; }
		}

		public static string GetApplyPolicy(string settingId)
		{
			return SettingsUI.Policy(settingId);
		}
	}
}
