/*
 * Persists user preferences as child elements of a single XML settings file and exposes each as a
 * typed static property. Every property goes through four private helpers that load the whole
 * file, look the key up under RootName, and save when they change something, all under one lock.
 * Reading an absent key writes its default into the file. The nested ViewWindow and MainWindow
 * classes reuse the same helpers with prefixed keys.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace LANTAVIA
{
    public static class Settings
    {
        /// <summary>
        /// Serialises each load-modify-save within this process, so two threads cannot overwrite
        /// each other's edits. It does not coordinate with other processes.
        /// </summary>
        private static readonly object SettingsLockObj = new object();

        #region General

        /// <summary>
        /// This is the XPath prefix: key "searchpath" is looked up at
        /// "/cadastral-index-config/searchpath". The root element must carry this name.
        /// </summary>
        internal static string RootName { get => "/cadastral-index-config/"; }

        public static int SelectedDistrict
        {
            get { return GetInt("selecteddistrict", 0); }
            set { SetInt("selecteddistrict", value); }
        }

        public static int ViewFormTop
        {
            get { return GetInt("viewformtop", 0); }
            set { SetInt("viewformtop", value); }
        }

        /// <summary>
        /// Performs four separate writes, each loading and saving the file on its own.
        /// </summary>
        public static void SetViewWindowPosition(Point desktopLocation, Size size)
        {
            ViewFormLeft = desktopLocation.X;
            ViewFormTop = desktopLocation.Y;
            ViewFormWidth = size.Width;
            ViewFormHeight = size.Height;
        }

        public static int ViewFormLeft
        {
            get { return GetInt("viewformleft", 0); }
            set { SetInt("viewformleft", value); }
        }

        public static int ViewFormWidth
        {
            get { return GetInt("viewformwidth", 0); }
            set { SetInt("viewformwidth", value); }
        }

        public static int ViewFormHeight
        {
            get { return GetInt("viewformheight", 0); }
            set { SetInt("viewformheight", value); }
        }

        public static string SearchPath
        {
            get
            {
                // Double quotes are trimmed from both ends on read and write, so "\"C:\\Maps\"" is
                // stored and returned as C:\Maps.
                return GetString("searchpath", "").Trim('"');
            }
            set
            {
                SetString("searchpath", value.Trim('"'));
            }
        }

        public static string UserSelectedPrinter
        {
            get { return GetString("user-selected-printer", ""); }
            set { SetString("user-selected-printer", value); }
        }

        public static string UserSelectedPaperSize
        {
            get { return GetString("user-selected-paper-size", "A4"); }
            set { SetString("user-selected-paper-size", value); }
        }

        public static bool UserSelectedLandscape
        {
            // A stored 0 reads as true and true is written as 0, so getter and setter agree. A
            // missing key defaults to 0 and therefore to true.
            get { return GetInt("user-selected-landscape", 0) == 0; }
            set { SetInt("user-selected-landscape", value ? 0 : 1); }
        }

        public static bool ExactMatch
        {
            // Any value starting with Y or y counts as true. Everything else, including the
            // default "N", counts as false.
            get { return GetString("exactmatch", "N").ToUpper().StartsWith("Y"); }
            set { SetString("exactmatch", value ? "Y" : "N"); }
        }

        public static bool ViewWindowMaximized
        {
            get { return GetString("viewformmax", "N").ToUpper().StartsWith("Y"); }
            set { SetString("viewformmax", value ? "Y" : "N"); }
        }

        /// <summary>
        /// When the node is missing, it is appended to the root with the default and saved, so the
        /// first read creates the key. Any exception returns the default without logging, unlike
        /// the setters.
        /// </summary>
        private static string GetString(string key, string defaultvalue)
        {
            lock(SettingsLockObj)
            {
                try
                {
                    XmlDocument configxml = new XmlDocument();
                    configxml.Load(Environment.SettingsFile);

                    XmlNode node = configxml.SelectSingleNode(RootName + key);
                    if (node == null)
                    {
                        node = configxml.LastChild.AppendChild(configxml.CreateElement(key));
                        node.InnerText = defaultvalue;
                        configxml.Save(Environment.SettingsFile);
                    }
                    return node.InnerText;
                }
                catch
                {
                    return defaultvalue;
                }
            }
        }

        /// <summary>
        /// Text that is not an integer makes Convert.ToInt32 throw, so the default is returned
        /// while the bad text stays in the file.
        /// </summary>
        private static int GetInt(string key, int defaultvalue)
        {
            lock(SettingsLockObj)
            {
                try
                {
                    XmlDocument configxml = new XmlDocument();
                    configxml.Load(Environment.SettingsFile);

                    XmlNode node = configxml.SelectSingleNode(RootName + key);
                    if (node == null)
                    {
                        node = configxml.LastChild.AppendChild(configxml.CreateElement(key));
                        node.InnerText = defaultvalue.ToString();
                        configxml.Save(Environment.SettingsFile);
                    }
                    return Convert.ToInt32(node.InnerText);
                }
                catch
                {
                    return defaultvalue;
                }
            }
        }

        /// <summary>
        /// Creates the element if it is absent. Failures are logged and swallowed, so callers
        /// cannot tell whether the value was stored.
        /// </summary>
        private static void SetString(string key, string value)
        {
            lock(SettingsLockObj)
            {
                try
                {
                    XmlDocument configxml = new XmlDocument();
                    configxml.Load(Environment.SettingsFile);

                    XmlNode node = configxml.SelectSingleNode(RootName + key);
                    if (node == null)
                    {
                        node = configxml.LastChild.AppendChild(configxml.CreateElement(key));
                    }
                    node.InnerText = value;
                    configxml.Save(Environment.SettingsFile);
                }
                catch (Exception error)
                {
                    Environment.LogMessage("Error Setting " + key + " value in settings: " + error.Message);
                }
            }
        }

        /// <summary>
        /// Works the same way as SetString, writing the integer's ToString form.
        /// </summary>
        private static void SetInt(string key, int value)
        {
            lock (SettingsLockObj)
            {
                try
                {
                    XmlDocument configxml = new XmlDocument();
                    configxml.Load(Environment.SettingsFile);

                    XmlNode node = configxml.SelectSingleNode(RootName + key);
                    if (node == null)
                    {
                        node = configxml.LastChild.AppendChild(configxml.CreateElement(key));
                    }
                    node.InnerText = value.ToString();
                    configxml.Save(Environment.SettingsFile);
                }
                catch (Exception error)
                {
                    Environment.LogMessage("Error Setting " + key + " value in settings: " + error.Message);
                }
            }
        }

        public static RegistrationDetails RegistrationDetails
        {
            get 
            { 
                // Each field is read with its own file load, and any missing key is created with
                // its default.
                return new RegistrationDetails(GetInt("reg-number", 0), 
                    GetString("reg-name", ""), GetString("reg-phone", ""), GetString("reg-email", ""));
            }
            set
            {
                // Each of the four writes takes the lock separately, so another thread can see a
                // partly updated set.
                SetString("reg-name", value.Name);
                SetInt("reg-number", value.Number);
                SetString("reg-email", value.Email);
                SetString("reg-phone", value.Phone);
            }
        }

        #endregion

        #region View Window

        /// <summary>
        /// These "viewwindow-" keys are distinct from the "viewform..." keys above, so the two
        /// groups store separate values.
        /// </summary>
        public static class ViewWindow
        {
            public static int Left
            {
                get { return Settings.GetInt("viewwindow-left", 0); }
                set { Settings.SetInt("viewwindow-left", value); }
            }

            public static int Top
            {
                get { return Settings.GetInt("viewwindow-top", 0); }
                set { Settings.SetInt("viewwindow-top", value); }
            }

            public static int Width
            {
                get { return Settings.GetInt("viewwindow-width", 0); }
                set { Settings.SetInt("viewwindow-width", value); }
            }

            public static int Height
            {
                get { return Settings.GetInt("viewwindow-height", 0); }
                set { Settings.SetInt("viewwindow-height", value); }
            }
        }

        #endregion
        #region Main Window

        /// <summary>
        /// Uses its own "mainwindow-" keys through the same helpers, with 0 as the default for
        /// each.
        /// </summary>
        public static class MainWindow
        {
            public static int Left
            {
                get { return Settings.GetInt("mainwindow-left", 0); }
                set { Settings.SetInt("mainwindow-left", value); }
            }

            public static int Top
            {
                get { return Settings.GetInt("mainwindow-top", 0); }
                set { Settings.SetInt("mainwindow-top", value); }
            }

            public static int Width
            {
                get { return Settings.GetInt("mainwindow-width", 0); }
                set { Settings.SetInt("mainwindow-width", value); }
            }

            public static int Height
            {
                get { return Settings.GetInt("mainwindow-height", 0); }
                set { Settings.SetInt("mainwindow-height", value); }
            }
        }
        #endregion

        #region Last update time

        public static DateTime LastUpdateCheck
        {
            get
            {
                string key = "last-update-check";
                DateTime result;

                // The default is DateTime.MinValue in invariant text. Text that fails to parse
                // also yields MinValue, so both cases look the same to callers.
                if (DateTime.TryParse(GetString(key, DateTime.MinValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)), out result))
                    return result;
                return DateTime.MinValue;
            }
            internal set
            {
                // A fixed invariant format keeps the stored text independent of the user's
                // culture.
                SetString("last-update-check", value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
        }
        #endregion
    }
}
