// Stand-in for the InForum framework's resource access (the framework cannot be had): localized
// strings from an assembly's embedded "<assembly>.Strings" resources and images embedded by file name.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using Microsoft.Win32;

namespace InForum.Resources
{
    public static class Text
    {
        public enum Languages { English, Polish }

        public class LanguagesInfo
        {
            public string Name;
            public Icon Icon;
            public Languages Language;
        }

        private const string REGISTRY_KEY = @"Software\InForum";
        private static readonly string[] cultures = { "en", "pl" };
        private static readonly string[] names = { "English", "Polski" };
        private static readonly Dictionary<Assembly, ResourceManager> managers = new Dictionary<Assembly, ResourceManager>();
        private static Languages current;

        static Text()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                    if (k != null && k.GetValue("Language") is string stored)
                        current = ResolveLanguage(stored);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The string of the key in the assembly's resources for the current language, formatted
        /// with args; the key itself when the assembly has no such string.
        /// </summary>
        public static string GetLocal(Assembly assembly, string key, params object[] args)
        {
            ResourceManager manager;
            lock (managers)
            {
                if (!managers.TryGetValue(assembly, out manager))
                    managers[assembly] = manager = new ResourceManager(assembly.GetName().Name + ".Strings", assembly);
            }
            string text = null;
            try
            {
                text = manager.GetString(key, CultureInfo.GetCultureInfo(cultures[(int)current]));
            }
            catch (MissingManifestResourceException)
            {
            }
            if (text == null)
                return key;
            return args != null && args.Length > 0 ? string.Format(text, args) : text;
        }

        public static string Get(string key)
        {
            return GetLocal(typeof(Text).Assembly, key);
        }

        public static LanguagesInfo[] GetAvailableLanguages()
        {
            LanguagesInfo[] list = new LanguagesInfo[cultures.Length];
            for (int n = 0; n < list.Length; n++)
                list[n] = new LanguagesInfo { Name = names[n], Language = (Languages)n, Icon = Graphic.GetLocalIcon16(typeof(Text).Assembly, cultures[n] + ".ico") };
            return list;
        }

        public static LanguagesInfo GetCurrentLanguage()
        {
            return GetAvailableLanguages()[(int)current];
        }

        /// <summary>
        /// Switches the language of every later string; store keeps the choice for the next start.
        /// </summary>
        public static void SetCurrentLanguage(Languages language, bool store)
        {
            current = language;
            if (!store)
                return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                    k.SetValue("Language", cultures[(int)language]);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A language from a culture code ("pl", "pl-PL") or a name ("Polish", "Polski"); English
        /// otherwise.
        /// </summary>
        public static Languages ResolveLanguage(string language)
        {
            if (!string.IsNullOrEmpty(language))
            {
                for (int n = 0; n < cultures.Length; n++)
                {
                    if (language.StartsWith(cultures[n], StringComparison.OrdinalIgnoreCase) || string.Equals(language, names[n], StringComparison.OrdinalIgnoreCase) || string.Equals(language, ((Languages)n).ToString(), StringComparison.OrdinalIgnoreCase))
                        return (Languages)n;
                }
            }
            return Languages.English;
        }
    }

    public static class Graphic
    {
        private static Stream Open(Assembly assembly, string name)
        {
            Stream stream = assembly.GetManifestResourceStream(name);
            if (stream == null)
                throw new FileNotFoundException("No embedded image " + name + " in " + assembly.GetName().Name, name);
            return stream;
        }

        public static Image GetLocalImage(Assembly assembly, string name)
        {
            using (Stream stream = Open(assembly, name))
                return new Bitmap(stream);
        }

        public static Icon GetLocalIcon16(Assembly assembly, string name)
        {
            using (Stream stream = Open(assembly, name))
                return new Icon(stream, 16, 16);
        }

        public static Icon GetLocalIcon32(Assembly assembly, string name)
        {
            using (Stream stream = Open(assembly, name))
                return new Icon(stream, 32, 32);
        }
    }
}
