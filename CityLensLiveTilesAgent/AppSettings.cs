using System;
using System.Windows;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Windows.Controls;

namespace CityLensLiveTilesAgent
{	public static class AppSettings
	{
		// appSettings reflects what's in isolated storage
		private static IsolatedStorageSettings appSettings;
		//The object to be used as our lock.
		private static object settingsLock;

		/// <summary>
		/// The settings object is shared with the foreground app through isolated storage, so
		/// writes go through one lock.
		/// </summary>
		static AppSettings()
		{
			appSettings = IsolatedStorageSettings.ApplicationSettings;
			settingsLock = new Object();
		}

		public static void SaveSetting(string settingName, string value)
		{
			SaveSetting<string>(settingName, value);
		}

		public static void SaveSetting<TValue>(string settingName, TValue value)
		{
			// ensure that only one thread accesses shared isolated storage
			lock (settingsLock)
			{
				// if appSettings contains a setting, overwrite it, otherwise add it
				if (appSettings.Contains(settingName))
					appSettings[settingName] = value;
				else
					appSettings.Add(settingName, value);

				// save the latest to isolated storage
				try
				{
					// A failed save is swallowed; the value stays in the in-memory dictionary and
					// only reaches storage on a later successful save.
					appSettings.Save();
				}
				catch (Exception) { }
			}
		}

		public static string GetSetting(string settingName)
		{
			return GetSetting<string>(settingName);
		}

		public static TValue GetSetting<TValue>(string settingName)
		{
			TValue retval;

			// A missing key yields default(TValue); a stored value of another type throws on the
			// cast.
			if (appSettings.Contains(settingName))
				retval = (TValue)appSettings[settingName];
			else
				retval = default(TValue);

			return retval;
		}

	}

}
