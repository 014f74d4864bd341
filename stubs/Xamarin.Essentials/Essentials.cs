// Stand-in for Xamarin.Essentials (the served 1.8.1 throws NotImplementedInReferenceAssemblyException
// for Preferences without a phone platform): only the members the app calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Preferences kept in a file, one "key=value" line each, so that they survive a restart as on
    /// a phone. The file is BRIBELIX_PREFERENCES when that variable is set, else preferences.txt in
    /// the user's local application data folder.
    /// </summary>
    public static class Preferences
    {
        static readonly object locker = new object();

        static string FilePath =>
            Environment.GetEnvironmentVariable("BRIBELIX_PREFERENCES")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BribeLix", "preferences.txt");

        public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);
        public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);
        public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);

        public static void Set(string key, bool value) => Set<bool>(key, value);
        public static void Set(string key, int value) => Set<int>(key, value);
        public static void Set(string key, string value) => Set<string>(key, value);

        static T Get<T>(string key, T defaultValue)
        {
            lock (locker)
            {
                if (!Read().TryGetValue(key, out var text))
                    return defaultValue;
                try
                {
                    return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    return defaultValue;
                }
            }
        }

        static void Set<T>(string key, T value)
        {
            lock (locker)
            {
                var values = Read();
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.WriteAllLines(FilePath, values.Select(v => v.Key + "=" + v.Value.Replace("\n", " ")));
            }
        }

        static Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(FilePath))
            {
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                        values[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
            return values;
        }
    }

    public static class VersionTracking
    {
        /// <summary>
        /// The version of the program that hosts the app, as a phone reports the installed
        /// package's version, e.g. "1.0".
        /// </summary>
        public static string CurrentVersion =>
            (Assembly.GetEntryAssembly() ?? typeof(VersionTracking).Assembly).GetName().Version.ToString(2);
    }
}
