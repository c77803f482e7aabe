using System;
using System.IO;

namespace MihomoLauncher.Services
{
    /// <summary>Версии программы и движка, папка DataUser рядом с exe.</summary>
    public static class VersionInfo
    {
        /// <summary>Пользовательские данные: папка DataUser рядом с exe (её сохраняет обновление).</summary>
        public static string DataUserDir => Path.Combine(AppContext.BaseDirectory, "DataUser");

        /// <summary>Версия лаунчера (из сборки).</summary>
        public static Version AppVersion => typeof(VersionInfo).Assembly.GetName().Version;

        /// <summary>Файл рядом с mihomo.exe, в который UpdateService записывает версию движка.</summary>
        public static string MihomoVersionPath(string mihomoExePath)
        {
            string exe = string.IsNullOrWhiteSpace(mihomoExePath) ? AppConfigStore.DefaultMihomoExeTarget : mihomoExePath.Trim();
            return Path.ChangeExtension(exe, ".version");
        }

        /// <summary>Записанная версия mihomo; "" — если не записана.</summary>
        public static string MihomoVersion(string mihomoExePath)
        {
            try
            {
                string path = MihomoVersionPath(mihomoExePath);
                return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            }
            catch
            {
                return "";
            }
        }

        public static string TitleCaption
        {
            get
            {
                string caption = "Запуск программ " + AppVersion.ToString(3);
                string mihomo = MihomoVersion(AppConfigStore.Load().MihomoExePath);
                return mihomo.Length > 0 ? caption + " · mihomo " + mihomo : caption;
            }
        }
    }
}
