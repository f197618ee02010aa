/*
 * Holds the process-wide Language and Settings objects and decides at startup how to fill them.
 * LoadSettings is the entry point. It reads settings.xml and then the language file that the
 * settings name. When either read throws, it falls back to a language picked from the UI culture
 * and to built-in defaults. DefaultLanguage also creates the Language directory and seeds it with
 * a Russian file. SaveSettings writes the current Settings back. A faction enum and fixed numeric
 * field constants are declared alongside.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Drawing;

namespace Gold_Manager
{
    /// <summary>
    /// The members are pinned to 0 and 1, so their int values stay fixed even if the members are
    /// reordered.
    /// </summary>
    public enum Factions : int
    {
        Alliance = 0,
        Horde = 1
    }

    public static class Enums
    {
        public enum ObjectFields : Int32
        {
            Guid = 0x48
        }

        public enum PlayerFields : Int32
        {
            Coinage = 0x3548
        }

        public enum UnitFields : Int32
        {
            FactionTemplate = 0x15B4
        }
    }

    public static class GlobalSet
    {
        /// <summary>
        /// XMLLoadLanguage replaces this reference outright, so callers should read
        /// GlobalSet.Language each time and not keep an earlier instance.
        /// </summary>
        public static Language Language = new Language();

        /// <summary>
        /// XMLLoadSettings also replaces this reference. Before LoadSettings runs, it holds only
        /// the field initializer values, so checkUpdates and isServer are false.
        /// </summary>
        public static Settings Settings = new Settings();

        /// <summary>
        /// Fills the current Language object in place with built-in texts. It writes them out as
        /// Русский.xml only if that file is missing, and only then switches Settings.Language to
        /// that file. When the file already exists, the setting keeps whatever CultureLanguage
        /// chose.
        /// </summary>
        public static void DefaultLanguage()
        {
            Language.Alliance = "Альянс";
            Language.Horde = "Орда";
            Language.Gold = "Gold";
            Language.Sevrer = "Сервер";
            Language.MatchEditor = "Редактор соответствий";
            Language.ConcordanceTable = "Таблица соответствий BNet ID и E-mail:";
            Language.OneEmail = "E-mail аккаунта с BNet ID XXX:";
            Language.WoWAccount = "Аккаунт";
            Language.Character = "Персонаж";
            Language.Guild = "Гильдия";
            Language.AutoStart = "Запускать с Windows";
            Language.StartMinimized = "Запускать свернутым";
            Language.CheckUpdates = "Проверять обновления";
            Language.Update = "Обновить до последней версии";
            Language.UpdFileListErr = "Ошибка получения списка файлов обновления.";
            Language.UpdFileErr = "Ошибка загрузки файлов обновления.";
            Language.AutoStartErr = "Не удалось добавить программу в автозагрузку. Вероятнее всего программа запущена с ограниченными правами.";
            Language.UpdSuccess = "Обновление прошло успешно.\r\n\r\nДля применения изменений программа будет перезапущена.";
            Language.DelSelected = "Удалить выбранные";
            Language.CopySelected = "Копировать (Ctrl + C)";
            Language.EditEmail = "Редактировать E-mail";
            Language.DataExchange = "Обмен данными";
            Language.ServerMode = "Режим сервера";
            Language.ClientMode = "Режим клиента";
            Language.IPHost = "IP или Host";
            Language.Test = "Тест";
            Language.TestOK = "Тест связи с сервером прошел успешно";
            Language.TestError = "Не удалось связаться с сервером по указанному адресу";
            Language.HostError = "Ошибка определения адреса хоста XXX";

            // These are relative paths, so they resolve against the current working directory, not
            // the executable's folder.
            if (!Directory.Exists("Language"))
            {
                Directory.CreateDirectory("Language");
            }

            if (!File.Exists("Language\\Русский.xml"))
            {
                XmlHealper.Serealize(Language, "Language\\Русский.xml");
                Settings.Language = "Русский.xml";
            }
            
        }
        /// <summary>
        /// Resets every field except Language and serverIP, so a language chosen earlier survives.
        /// That is why LoadSettings can call this after XMLLoadLanguage.
        /// </summary>
        public static void DefaultSettings()
        {
            Settings.autoStart = false;
            Settings.startMinimized = false;
            Settings.checkUpdates = true;
            Settings.ServerMode = false;
            Settings.isServer = true;
            // The window is 987x405, centered using 988x406. On a 1920x1080 screen the top-left
            // corner is ((1920-988)/2, (1080-406)/2) = (466, 337) with integer division.
            // XMLLoadSettings builds the same value.
            Settings.windowSet = new WindowSet()
            {
                Size = new Size(907+80, 405),
                Location = new Point((Screen.PrimaryScreen.Bounds.Width - 988)/2, (Screen.PrimaryScreen.Bounds.Height - 406) / 2),
                SplitterDistance = 151
            };
        }
        /// <summary>
        /// Writes the whole Settings object, including the language file name and the window
        /// geometry, to settings.xml in the working directory.
        /// </summary>
        public static void SaveSettings()
        {
            XmlHealper.Serealize(GlobalSet.Settings, "settings.xml");
        }

        /// <summary>
        /// There are four outcomes. Settings and language both load. Settings load but the language
        /// fails, giving built-in texts. Settings fail, giving a culture-chosen language file plus
        /// defaults. Both fail, giving built-in texts plus defaults. A missing settings.xml takes
        /// the same path as a failed one.
        /// </summary>
        public static void LoadSettings()
        {
            if (File.Exists("settings.xml"))
            {
                try
                {
                    XMLLoadSettings();
                    try /////////////Загружаем язык из настроек
                    {
                        XMLLoadLanguage();
                    }
                    catch /////////////Если не загружаем, загружаем по-умолчанию
                    {
                        DefaultLanguage();
                    } 
                }
                catch
                {
                    CultureLanguage();
                    try //////////////загружаем язык с файла, заменяем настройки по-умолчанию
                    {
                        XMLLoadLanguage();
                        DefaultSettings();
                    }
                    catch  /////////В случае непредвиденных обстоятельств
                    {
                        DefaultLanguage();
                        DefaultSettings();
                    }
                    
                }
            }
            else
            {
                CultureLanguage();
                try
                {
                    XMLLoadLanguage();
                    DefaultSettings();
                }
                catch  /////////В случае непредвиденных обстоятельств
                {
                    DefaultLanguage();
                    DefaultSettings();
                }
                
            }
        }

         /// <summary>
         /// Picks the file by a substring of the culture name. For example, "ru-RU" gives
         /// Русский.xml, while "en-US", or any name without "ru", gives English.xml.
         /// </summary>
         private static void CultureLanguage()
         {
            string c_lang = Thread.CurrentThread.CurrentUICulture.ToString();
            if (c_lang.ToLower().Contains("ru"))
            {
                Settings.Language = "Русский.xml";
            }
            else if (c_lang.ToLower().Contains("en"))
            {
                Settings.Language = "English.xml";
            }
            else
            {
                Settings.Language = "English.xml";
            }
         }

        /// <summary>
        /// Replaces Language with the file named by Settings.Language under the Language directory.
        /// Any exception is left to LoadSettings, which then falls back to DefaultLanguage.
        /// </summary>
        public static void XMLLoadLanguage()
        {
            Language = XmlHealper.Deserealize<Language>("Language\\" + Settings.Language);
        }

        /// <summary>
        /// Resets the window geometry when windowSet is missing or its top-left corner lies outside
        /// the primary screen. Only that corner is tested, and Size is not. On a 1920-wide screen,
        /// X = -8 is reset, but X = 1900 is kept even though most of the window is off screen.
        /// </summary>
        private static void XMLLoadSettings()
        {
            Settings = XmlHealper.Deserealize<Settings>("settings.xml");
            if (Settings.windowSet == null || Settings.windowSet.Location.Y < 0 || Settings.windowSet.Location.X < 0 || Settings.windowSet.Location.Y > Screen.PrimaryScreen.Bounds.Height || Settings.windowSet.Location.X > Screen.PrimaryScreen.Bounds.Width )
                Settings.windowSet = new WindowSet()
                {
                    Size = new Size(907+80, 405),
                    Location = new Point((Screen.PrimaryScreen.Bounds.Width - 988)/2, (Screen.PrimaryScreen.Bounds.Height - 406) / 2),
                    SplitterDistance = 151
                };
        }
    }

    /// <summary>
    /// Each field holds one UI text. The whole set comes either from DefaultLanguage or from
    /// deserializing a file in the Language directory.
    /// </summary>
    [Serializable]
    public class Language
    {
        public string Alliance;
        public string Horde;
        public string Gold;
        public string Sevrer;
        public string MatchEditor;
        public string ConcordanceTable;
        public string OneEmail;
        public string WoWAccount;
        public string Character;
        public string Guild;
        public string AutoStart;
        public string StartMinimized;
        public string CheckUpdates;
        public string Update;
        public string UpdFileListErr;
        public string UpdFileErr;
        public string UpdSuccess;
        public string AutoStartErr;
        public string DelSelected;
        public string CopySelected;
        public string EditEmail;
        public string DataExchange;
        public string ServerMode;
        public string ClientMode;
        public string IPHost;
        public string Test;
        public string TestOK;
        public string TestError;
        public string HostError;
    }
    /// <summary>
    /// Fields without initializers stay false or null until DefaultSettings or a loaded
    /// settings.xml sets them. Neither method here sets serverIP.
    /// </summary>
    [Serializable]
    public class Settings
    {
        public bool autoStart = false;
        public bool startMinimized = false;
        public bool checkUpdates;
        public string Language;
        public bool ServerMode = false;
        public bool isServer;
        public string serverIP;
        public WindowSet windowSet;
    }
    /// <summary>
    /// Saved window geometry. XMLLoadSettings checks Location on load but takes Size and
    /// SplitterDistance as stored.
    /// </summary>
    [Serializable]
    public class WindowSet
    {
        public Point Location;
        public Size Size;
        public int SplitterDistance;
    }
}
