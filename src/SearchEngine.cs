/*
 * Finds, opens and reports scanned plan images for a cadastral index. Start runs a background task
 * that verifies or downloads demo and index files, imports a licence token and search paths from
 * older install folders, and then scans drives and configured paths for disc description XML
 * files, recording each disc's folder per district. Licence state sits in static fields filled
 * from a corporate licence file or a user token, and IsDemo and IsCorpLicence decide which paths,
 * districts and data every other member uses. Opening a sheet finds its library file through those
 * recorded hints or a recursive search, extracts the image stream and raises progress events. A
 * thread-pool routine reports the installation to a web service at most once every three hours and
 * downloads an installer when the reply names a newer version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using LANTAVIA.LANTAVIAService;

namespace LANTAVIA
{
    /// <summary>
    /// Search hints and events belong to each instance, but licence state is static. That lets
    /// IsDemo and IsCorpLicence be read without an instance, while the constructor,
    /// VerifyRegistrationKey and RealStart are what set it.
    /// </summary>
    public class SearchEngine
    {
        public const int MaxSearchResults = 501;

        // use this to get Registration Details
        private static SecToken RegisteredSecTocken;

        internal static readonly string ProductGuid = "54E0A62E-3396-4E90-9BED-DE3FCA8BD491";

        internal static readonly string FTPUpdateURL = "ftp://ftp.example/LANTAVIA/0200/";

        /// <summary>
        /// Holds the directory most recently entered by UpdateLibraryFilesLocations or Recurse, so
        /// RealStart can log where the scan was when an exception escaped. It is static and so
        /// shared by every instance.
        /// </summary>
        private static string LastLookPlace = "";

        /// <summary>
        /// Reloaded by every constructor call. When its IsValid is true, it takes precedence over
        /// the user token in IsDemo, RegisteredDetails, SearchPathsInSettingsFile and the start-up
        /// scan.
        /// </summary>
        private static LicenceFile CorpLicenceFile { get; set; } = null;

        /// <summary>
        /// Stays null until SendInfo finds an update and sets it, which happens just before
        /// OnUpdateAvailable is raised.
        /// </summary>
        public UpdateDetailsClass UpdateDetails { get; set; }

        /// <summary>
        /// LocalMSIFile is the full path of the downloaded installer and UpdateToVersion is the
        /// version text from the server reply. RunRequested is left false by this class.
        /// </summary>
        public class UpdateDetailsClass
        {
            public bool RunRequested { get; set; }

            public string LocalMSIFile = string.Empty;
            public string UpdateToVersion = string.Empty;
        }

        /// <summary>
        /// Matches GetImages so that GetImagesAsync can run it through BeginInvoke.
        /// </summary>
        public delegate List<ImageSearchResult> GetImagesDelegate(Sheet sheet);

        /// <summary>
        /// Start-up, update and GetImagesAsync events are raised on the background task or
        /// thread-pool thread doing the work, so handlers do not run on the thread that called
        /// Start or GetImagesAsync.
        /// </summary>
        public event MessageEventHandler OnStartupMessage;
        public event StartupStatusEventHandler OnStartupStatus;
        public event EventHandler OnStartupComplete;
        public event SizeEventHandler OnSizeChanged;
        public event EventHandler OnOpenImageStart;
        public event MessageEventHandler OnOpenImageMessage;
        public event EventHandler OnOpenImageComplete;
        public event EventHandler OnUpdateAvailable;
        public event EventHandler OnMRUChange;

        /// <summary>
        /// Both licence sources go into static fields, so creating a second instance reloads them
        /// for all instances. A missing security file leaves any earlier token in place.
        /// </summary>
        public SearchEngine()
        {
            // The first thing we do is clean the log file if it is too big
            Environment.TruncateLog();

            // now we can attempt to load the Licence Info
            CorpLicenceFile = LicenceFile.GetFromFile();

            if (File.Exists(Environment.SecurityFile))
            {
                // this gets us the user's licence data
                RegisteredSecTocken = SecToken.GetFromFile();
            }
        }

        public static bool IsCorpLicence
        {
            get
            {
                // Returns false when no corporate licence file was loaded.
                return CorpLicenceFile?.IsValid ?? false;
            }
        }

        /// <summary>
        /// Raises OnOpenImageStart and looks the item up in its district's index file. When no
        /// sheet is found, it reports an error message and returns without ever calling callback.
        /// Otherwise retrieval continues on another thread, and callback receives the result of
        /// GetImages.
        /// </summary>
        public void OpenMRUItem(MRUItem item, AsyncCallback callback)
        {
            OnOpenImageStart?.Invoke(this, new EventArgs());

            Sheet sheet = GetSheet(item);
            if (sheet == null)
            {
                OnOpenImageMessage?.Invoke(this, new MessageEventArgs("Unable to Open Sheet!", true));
                return;
            }

            GetImagesAsync(sheet, callback);
        }

        /// <summary>
        /// Builds the code from three parts: two hex characters from the MD5 of the upper-cased
        /// machine name, then six from the MD5 of the registration key bytes, then the processor
        /// count padded to at least two digits. For example, hashes whose hex begins 12 and 345678
        /// on a 4-core machine give 1234567804. Every call also reports the installation to the web
        /// service.
        /// </summary>
        public string GenerateSecurityCode()
        {
            // pull everything from UnRegisteredDetails

            RegistrationDetails uregd = UnRegisteredDetails;

            string code = "";
            using (MD5 md5Hash = MD5.Create())
            {
                code = Utilities.ByteToHex(md5Hash.ComputeHash(uregd.Key)).Substring(0, 6);
                // This part is prepended, so the machine-name characters come first even though
                // the key hash is computed first.
                code = Utilities.ByteToHex(md5Hash.ComputeHash(Encoding.ASCII.GetBytes(System.Environment.MachineName.ToUpper()))).Substring(0, 2) + code;
                // With 100 or more processors this adds three digits instead of two.
                code += System.Environment.ProcessorCount.ToString("00");
            }

            // let us take this opportunity to report this new installation
            try
            {
                // Sends the licence number, machine name, entry assembly version and user name. A
                // debug fragment carries the culture name, date separator, key text, key bytes,
                // machine name, processor count and generated code. A failure is only logged and
                // does not change the returned code.
                using (LANTAVIA.LANTAVIAService.LANTAVIAService service = new LANTAVIA.LANTAVIAService.LANTAVIAService())
                {
                    string result = service.UpdateInstallationV4(uregd.Number, System.Environment.MachineName,
                                        System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(),
                                        System.Environment.UserName,
                                        string.Format("<debug><demo /><cl>{0} DS:'{1}'</cl><keystr>{2}</keystr><key>{3}</key><mn>{4}</mn><pc>{5}</pc><sc>{6}</sc></debug>",
                                            System.Globalization.CultureInfo.CurrentCulture.EnglishName,
                                            System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator,
                                            uregd.KeyString, Utilities.ByteToHex(uregd.Key), System.Environment.MachineName, System.Environment.ProcessorCount, code));
                    LogMessage("Server responded: " + result);
                }
            }
            catch (Exception ex)
            {
                LogMessage("Error checking with Server. " + ex.Message);
            }

            return code;
        }

        /// <summary>
        /// Rebuilds the expected key and compares the user's entry with the hex text of its MD5
        /// from index 23 onwards. The key includes today's date, so it only matches on the day it
        /// was computed. Because this calls GenerateSecurityCode, verifying a key also contacts the
        /// web service.
        /// </summary>
        public bool VerifyRegistrationKey(string v)
        {
            // Concatenates number, name, phone and email with the date in invariant dd/MMMM/yyyy
            // form, removes spaces and upper-cases the result. For example, number 42 and name "Jo
            // Bloggs" begin the text as 42JOBLOGGS.
            string unencryptedcode = (UnRegisteredDetails.Number.ToString() + UnRegisteredDetails.Name + UnRegisteredDetails.Phone + UnRegisteredDetails.Email + DateTime.Now.ToString("dd/MMMM/yyyy", System.Globalization.CultureInfo.InvariantCulture)).Replace(" ", "").ToUpper();
            string encryptedcode = "";
            using (MD5 md5Hash = MD5.Create())
            {
                encryptedcode = Utilities.ByteToHex(md5Hash.ComputeHash(Encoding.ASCII.GetBytes(unencryptedcode + GenerateSecurityCode())));
            }

            // Any other entry, null included, returns false and leaves the stored token unchanged.
            if (v == encryptedcode.Substring(23))
            {
                // The token is written to disk and adopted only after it validates with this
                // machine's name and processor count.
                SecToken t = new SecToken(UnRegisteredDetails);

                // Add specifics for the specific computer
                t.MachineName = System.Environment.MachineName;
                t.ProcessorCount = System.Environment.ProcessorCount;

                if (t.IsValid)
                {
                    t.Write();

                    RegisteredSecTocken = t;

                    return t.IsValid;
                }
            }

            return false;
        }

        /// <summary>
        /// Set on the first Start and never reset, so start-up runs at most once per instance.
        /// </summary>
        bool Started = false;

        public void Start()
        {
            if (Started)
            {
                Environment.LogMessage("Ignoring Repeat Start!");
                return;
            }
            Started = true;

            // Move to a non-forground thread
            Task t = new Task(RealStart);
            // Runs RealStart on a thread-pool thread, so Start returns at once.
            t.Start();
        }

        /// <summary>
        /// Runs the start-up steps in order: demo files, index files for each district, the
        /// old-token import while in demo mode, the old search-path import when none is stored,
        /// then the folder scan for corporate or licensed mode. The import must come before the
        /// scan, because IsDemo, read after it, decides whether UpdateLibraryFilesLocations runs.
        /// The finally block always raises OnStartupComplete.
        /// </summary>
        private void RealStart()
        {
            try
            {
                try
                {
                    // One try wraps the whole loop, so a failure on any demo file skips the
                    // remaining demo files and reports Error under status id 0, the demo
                    // district's id.
                    foreach (RemoteFile file in RemoteFile.DemoFiles)
                    {
                        SendStartupMessage("Checking Demo Files...", "Verifying " + file.LocalName + "...");
                        if (!file.VerifyLocalFile())
                        {
                            // notify we are downloading
                            OnStartupStatus?.Invoke(this, new StartupStatusEventArgs(0, InitalStartupSteps.Downloading));
                            SendStartupMessage("Checking Demo Files...", "Downloading...");
                            file.Download();
                        }
                    }

                    // notify completion of this step
                    OnStartupStatus?.Invoke(this, new StartupStatusEventArgs(0, InitalStartupSteps.Completed));
                }
                catch (Exception ex)
                {
                    LogMessage("Error downloading demo files: " + ex.Message);
                    OnStartupStatus?.Invoke(this, new StartupStatusEventArgs(0, InitalStartupSteps.Error));
                }

                // Each district has its own try, so a failed download is reported under that
                // district id and the next district is still checked.
                foreach (RemoteFile rfile in RemoteFile.IndexFiles)
                {
                    SendStartupMessage("Checking Index Files...", "Verifying " + LandDistrict.GetName(rfile.DistrictID) + "...");
                    try
                    {
                        if (!rfile.VerifyLocalFile())
                        {
                            // notify we are downloading
                            OnStartupStatus?.Invoke(this, new StartupStatusEventArgs(rfile.DistrictID, InitalStartupSteps.Downloading));
                            SendStartupMessage("Checking Index Files...", "Downloading " + LandDistrict.GetName(rfile.DistrictID) + "...");
                            rfile.Download();
                        }
                        OnStartupStatus?.Invoke(this, new StartupStatusEventArgs(rfile.DistrictID, InitalStartupSteps.Completed));
                    }
                    catch (Exception ex)
                    {
                        LogMessage("Error downloading index files: " + ex.Message);
                        OnStartupStatus?.Invoke(this, new StartupStatusEventArgs(rfile.DistrictID, InitalStartupSteps.Error));
                    }
                }


                // just loading it the first time
                SecToken t = SecToken.GetFromFile();


                // Old folders are searched only while no valid corporate licence or token is
                // loaded. The first valid sectoken.dat is written as the current token and ends
                // the search, and invalid ones are logged and skipped.
                if (IsDemo)
                {
                    // Set up settings files (see if we can move them from the Old file)
                    foreach (string oldsearchpath in OldSearchLocations())
                    {
                        if (File.Exists(oldsearchpath + "\\sectoken.dat"))
                        {
                            Environment.LogMessage("Found Old SecToken at " + oldsearchpath);
                            // Try to move files - since we already know that we don't have a valid SetToken,
                            // we will just overwrite without worry
                            SecToken ostoken = SecToken.GetOldFromFile(oldsearchpath + "\\sectoken.dat");

                            if (ostoken.IsValid)
                            {
                                // Write out the new token details
                                ostoken.Write();
                                RegisteredSecTocken = ostoken;

                                SendStartupMessage("Imported Old Licence File!", "");

                                break;
                            }
                            else
                            {
                                Environment.LogMessage(oldsearchpath + " does not contain a valid licence!");
                                continue;
                            }
                        }
                    }
                }


                // Update search path with older Search locations
                if (SearchPathsInSettingsFile.Length == 0)
                {
                    // Runs only when no search paths are stored. Every old settings.xml found is
                    // merged in turn, each pass starting from SearchPaths. In licensed mode that
                    // already includes the previous pass, because the setter stores it. In demo
                    // mode the setter ignores the value, so nothing is kept.
                    foreach (string oldsearchpath in OldSearchLocations())
                    {
                        if (File.Exists(oldsearchpath + "\\settings.xml"))
                        {
                            Environment.LogMessage("Found Old Settings File at " + oldsearchpath + "\\settings.xml");
                            try
                            {
                                XmlDocument oldset = new XmlDocument();
                                oldset.Load(oldsearchpath + "\\settings.xml");

                                // Each child of /settings/locations contributes the text of its
                                // path child. Empty and already-listed paths are skipped, and the
                                // empty catch below drops an unreadable file.
                                XmlNode oldnode = oldset.SelectSingleNode("/settings/locations");
                                List<string> ls = new List<string>(this.SearchPaths);
                                if (oldnode != null)
                                {
                                    foreach (XmlNode n1 in oldnode.ChildNodes)
                                    {
                                        XmlNode p = n1.SelectSingleNode("path");
                                        if (p != null && p.InnerText.Length > 0)
                                        {
                                            if (!ls.Contains(p.InnerText))
                                            {
                                                ls.Add(p.InnerText);
                                            }
                                        }
                                    }
                                }

                                // Joined with semicolons so that SearchPaths splits it back the
                                // same way.
                                SearchPathsInSettingsFile = string.Join(";", ls.ToArray());
                            }
                            catch
                            {
                            }
                        }
                    }
                }


                if (IsCorpLicence)
                {
                    // In corporate mode only the licence's search-path value is scanned, and the
                    // drive-root Library Files folders are not. Status id Districts.Length + 1
                    // marks this scan, while AddSearchLocation uses Districts.Length.
                    DirectoryInfo di = new DirectoryInfo(CorpLicenceFile.SearchPaths);
                    if (di.Exists)
                    {
                        OnStartupStatus?.Invoke(this, new StartupStatusEventArgs(LandDistrict.Districts.Length + 1, InitalStartupSteps.Downloading));
                        Recurse(di);
                        OnStartupComplete?.Invoke(this, new EventArgs());
                    }
                }
                else
                {
                    if (!IsDemo)
                    {
                        SendStartupMessage("Loading Hints...", "");
                        UpdateLibraryFilesLocations();
                    }
                }

                SendStartupMessage("Running in " + (IsDemo ? "Demo " : "Licenced") + " Mode...", "");
                if (!IsDemo)
                {
                    SendStartupMessage("Licence Number: " + RegisteredDetails.Number, "");
                    SendStartupMessage("Machine Name: " + System.Environment.MachineName, "");
                }
                SendStartupMessage("Start up Complete!", "");
            }
            catch (Exception ex1)
            {
                // LastLookPlace names the directory being scanned when the exception escaped.
                Environment.LogMessage("Error Searching for Library Files: " + ex1.Message);
                Environment.LogMessage("Last place we were looking is: " + LastLookPlace);
            }
            finally
            {
                OnStartupComplete?.Invoke(this, new EventArgs());
            }

            // Queued after the finally block, so the update check is requested on every start that
            // gets this far; SendInfo itself applies the three-hour throttle.
            ThreadPool.QueueUserWorkItem(new WaitCallback(SendInfo));
        }

        /// <summary>
        /// Sets the last-check time to a very early date so the three-hour test in SendInfo passes,
        /// then queues the check.
        /// </summary>
        public void ForceCheckForUpdate()
        {
            Settings.LastUpdateCheck = new DateTime(1799, 1, 1);
            ThreadPool.QueueUserWorkItem(new WaitCallback(SendInfo));
        }

        /// <summary>
        /// Sends an XML summary of the OS caption and version, stored search paths and culture with
        /// the installation details, using licence number -1 in demo mode. If the reply holds
        /// result/update-required with a parseable version attribute, the installer is downloaded
        /// unless a non-empty file of that name is already present. UpdateDetails is then set and
        /// OnUpdateAvailable raised. Every failure is logged and ends the method quietly.
        /// </summary>
        private void SendInfo(object state)
        {
            string res = "";
            int LicenceNumber = IsDemo ? -1 : RegisteredDetails.Number;

            XmlDocument doc = new XmlDocument();

            // delay to avoid multiple instances swarming the service at the same instance
            try
            {
                // The new time is saved before the server is contacted, so a failed call still
                // waits three hours for its next try. If reading the setting throws, the check
                // goes ahead without saving a time.
                DateTime lasttime = Settings.LastUpdateCheck;
                if (DateTime.Now > lasttime.AddHours(3))
                {
                    Settings.LastUpdateCheck = DateTime.Now;
                }
                else
                {
                    Environment.LogMessage("No need to check for updates until later.");
                    return;
                }
            }
            catch
            {
                // ignore and go on as per normal
            }

            // Each element below is appended to this root. Each has its own empty catch, so a
            // failure drops only that element.
            doc.AppendChild(doc.CreateElement("debug"));


            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");

                // Takes the first WMI operating-system instance. If there is none or a property is
                // null, the catch drops the os element.
                ManagementObject os = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                string softwareVersion = os.Properties["Caption"].Value.ToString() + " " +
                                    os.Properties["Version"].Value.ToString();
                string servicePack = os.Properties["ServicePackMajorVersion"].Value.ToString();
                string servicePackMinor = os.Properties["ServicePackMinorVersion"].Value.ToString();

                XmlNode os0 = doc.LastChild.AppendChild(doc.CreateElement("os"));
                XmlAttribute oval = os0.Attributes.Append(doc.CreateAttribute("value"));
                oval.InnerText = softwareVersion;
            }
            catch { }


            try
            {
                XmlNode os0 = doc.LastChild.AppendChild(doc.CreateElement("paths"));
                XmlAttribute oval = os0.Attributes.Append(doc.CreateAttribute("value"));
                oval.InnerText = SearchPathsInSettingsFile ?? "";
            }
            catch { }


            try
            {
                XmlNode os0 = doc.LastChild.AppendChild(doc.CreateElement("culture"));
                XmlAttribute oval = os0.Attributes.Append(doc.CreateAttribute("value"));
                oval.InnerText = System.Globalization.CultureInfo.CurrentCulture.EnglishName;
            }
            catch { }


            try
            {
                using (LANTAVIA.LANTAVIAService.LANTAVIAService service = new LANTAVIA.LANTAVIAService.LANTAVIAService())
                {
                    // A failure to reach the service returns here, so no update is looked for on
                    // this run.
                    res = service.UpdateInstallationV4(LicenceNumber, System.Environment.MachineName,
                        System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(),
                        System.Environment.UserName, doc.OuterXml);
                }
            }
            catch (Exception ex)
            {
                Environment.LogMessage("Error checking with Server. " + ex.Message);
                return;
            }

            try
            {
                string prefix = "LANTAVIA Cadastral Index-";
                string suffix = ".msi";
                XmlDocument doc2 = new XmlDocument();
                doc2.LoadXml(res);
                if (doc2.LastChild.Name == "result")
                {
                    XmlNode node = doc2.SelectSingleNode("/result/update-required");
                    Version updatev;
                    // A missing version attribute throws and ends in the outer catch's parse-error
                    // log.
                    if (node != null && Version.TryParse(node.Attributes["version"].InnerText, out updatev))
                    {
                        Environment.LogMessage("Found Update to " + updatev.ToString() + "...");
                        string localfilename = Environment.UpdatesFolder + prefix + updatev.ToString() + suffix;

                        FileInfo fi = new FileInfo(localfilename);
                        // An existing non-empty file is reused without being downloaded again.
                        if (!fi.Exists || fi.Length == 0)
                        {
                            try
                            {
                                Environment.LogMessage("Downloading " + localfilename + "...");

                                WebClient downloader = new WebClient();
                                // download beside the installer and move it in once whole, so that a cut-off transfer is never taken for it
                                string partfilename = fi.FullName + ".part";
                                downloader.DownloadFile(Environment.UpdateServerURL + "LANTAVIA.aspx?getlatest=1", partfilename);
                                // When the server sends Content-Length, a size mismatch throws.
                                // Without the header, the part file is accepted as it is. Deleting
                                // first is needed because File.Move fails when the target exists,
                                // and Delete does nothing when there is no file.
                                string length = downloader.ResponseHeaders[HttpResponseHeader.ContentLength];
                                if (length != null && new FileInfo(partfilename).Length != long.Parse(length))
                                    throw new WebException("The download was cut off.");
                                fi.Delete();
                                File.Move(partfilename, fi.FullName);
                                Environment.LogMessage("Downloaded " + localfilename + "...");
                            }
                            catch (Exception ex)
                            {
                                // A failed download returns without setting UpdateDetails or
                                // raising OnUpdateAvailable.
                                Environment.LogMessage("Error Downloading Update " + fi.FullName + ": " + ex.Message);
                                return;
                            }
                        }

                        UpdateDetails = new UpdateDetailsClass() { LocalMSIFile = localfilename, UpdateToVersion = updatev.ToString() };
                        this.OnUpdateAvailable?.Invoke(this, new EventArgs());
                    }
                }
            }
            catch (Exception ex)
            {
                Environment.LogMessage("Error Parsing server response. " + ex.Message);
            }
        }

        public void LogMessage(string message)
        {
            Environment.LogMessage(message);
        }

        #region Security

        // Just a few locations where LANTAVIA might be hiding
        private string[] OldSearchLocations()
        {
            // Lists the virtual-store copies under the user's local application data first, then
            // the program-files folders on drive C, each with spaced and unspaced folder names.
            // RealStart checks them in this order.
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\');
            return new string[] {   path + "\\VirtualStore\\Program Files (x86)\\Cadastral Index",
                                    path + "\\VirtualStore\\Program Files (x86)\\CadastralIndex",
                                    path + "\\VirtualStore\\Program Files\\Cadastral Index",
                                    path + "\\VirtualStore\\Program Files\\CadastralIndex",
                                    "C:\\Program Files (x86)\\Cadastral Index",
                                    "C:\\Program Files (x86)\\CadastralIndex",
                                    "C:\\Program Files\\CadastralIndex",
                                    "C:\\Program Files\\Cadastral Index"
                                };
        }

        #endregion

        /// <summary>
        /// Searches the configured paths and the "Library Files" folders of every drive
        /// for disc description files and remembers where each disc was found.
        /// </summary>
        public void UpdateLibraryFilesLocations()
        {
            // The timing covers the whole scan and is only logged.
            Stopwatch w = new Stopwatch();
            w.Start();

            // Starts from the configured paths. In licensed, non-corporate mode, any Library Files
            // folder, and any Library Files folder nested one level down, that exists at a drive
            // root is appended unless it is already listed.
            List<string> spath = new List<string>(this.SearchPaths);

            SendStartupMessage("Search Hints: " + string.Join(", ", spath), "");

            SendStartupMessage("Searching for Library Files...", "");
            if (!IsCorpLicence && !IsDemo)
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    SendStartupMessage("Searching for Library Files", drive.RootDirectory + "...");
                    try
                    {
                        string[] options = { drive.RootDirectory.ToString().TrimEnd('\\') + "\\Library Files",
                                         drive.RootDirectory.ToString().TrimEnd('\\') + "\\LANTAVIA\\Library Files" };

                        foreach (string off in options)
                        {
                            if (Directory.Exists(off) && !spath.Contains(off))
                                spath.Add(off);
                        }
                    }
                    catch
                    {
                        // A drive that throws is logged and skipped, and the remaining drives are
                        // still tried.
                        Environment.LogMessage("Error accessing Drive " + drive.Name);
                        continue;
                    }
                }
            }

            foreach (string searchpath in spath)
            {
                // LastLookPlace is set before the existence check, so a failure log names this
                // path.
                DirectoryInfo di = new DirectoryInfo(LastLookPlace = searchpath);
                if (di.Exists)
                {
                    Recurse(di);
                }
            }


            w.Stop();
            Environment.LogMessage("Completed Library Files Search in " + w.Elapsed.ToString());

            // For districts 1 to 12, reports how many discs have a recorded non-empty folder
            // against that district's disc count.
            for (int i = 1; i <= 12; i++)
            {
                SendStartupMessage("Searching for Library Files", string.Format("Found {0}/{1} {2}", this.CountSearchHints(i), LandDistrict.GetDiscCount(i), LandDistrict.GetName(i)));
            }
        }

        /// <summary>
        /// Returns 0 for a district with no entry. Entries with an empty path are not counted.
        /// </summary>
        private int CountSearchHints(int x)
        {
            lock (HintsLock)
            {
                if (!_SearchHints.ContainsKey(x))
                    return 0;
                return _SearchHints[x].Count(kp => kp.Value.Length > 0);
            }
        }

        /// <summary>
        /// True only when the disc was recorded for the district by a scan.
        /// </summary>
        public bool IsFound(int districtid, int discid)
        {
            lock (HintsLock)
            {
                return _SearchHints.ContainsKey(districtid) && _SearchHints[districtid].ContainsKey(discid);
            }
        }

        /// <summary>
        /// Walks a directory tree depth-first, skipping reparse points so that junctions and links
        /// are not followed. Each .xml file whose root is discid records its district and disc
        /// number against the folder holding it, and a later find for the same disc replaces the
        /// earlier folder. A bad XML file is logged and skipped. An access error on a folder
        /// quietly ends the walk of that folder.
        /// </summary>
        private void Recurse(DirectoryInfo di)
        {
            try
            {
                if (di.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    return;

                LastLookPlace = di.FullName;

                SendStartupMessage("Searching for Library Files", di.FullName);
                foreach (FileInfo f in di.EnumerateFiles())
                {
                    if (f.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            Environment.LogMessage("Checking Xml file: " + f.FullName);
                            XmlDocument doc = new XmlDocument();
                            doc.Load(f.FullName);
                            // LastChild is the root element even when a declaration or comment
                            // comes before it.
                            if (doc.LastChild.Name == "discid")
                            {
                                // A missing or non-numeric district or disc value throws into the
                                // per-file catch, which logs it.
                                int d = Convert.ToInt32(doc.SelectSingleNode("/discid/shortcode/district").InnerText);
                                int k = Convert.ToInt32(doc.SelectSingleNode("/discid/shortcode/disc").InnerText);

                                AddSearchHint(d, k, di.FullName);
                                Environment.LogMessage(string.Format("Found {0} Disc {1} at {2}", LandDistrict.GetName(d), k, di.FullName));
                            }
                        }
                        catch (Exception ex)
                        {
                            Environment.LogMessage("ERROR: Searching for Library Files (" + di.FullName + "): " + ex.Message);
                        }
                    }
                }

                foreach (DirectoryInfo d in di.EnumerateDirectories())
                {
                    Recurse(d);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// In demo mode this returns a single entry for 00.idx as district 0, whether or not that
        /// file exists. Otherwise it returns one entry for each of 01.idx to 12.idx that exists.
        /// New IndexFile objects are built on every read.
        /// </summary>
        public IndexFile[] IndexFiles
        {
            // We only deal with Licenced Data if we are not Demo
            get
            {
                if (IsDemo)
                {
                    return new IndexFile[] { new IndexFile(Environment.IndexesFolder + "00.idx", 0, "Demo District") };
                }
                else
                {
                    List<IndexFile> res = new List<IndexFile>();
                    for (int i = 1; i <= 12; i++)
                    {
                        string filename = Environment.IndexesFolder + i.ToString("00") + ".idx";
                        if (File.Exists(filename))
                            res.Add(new IndexFile(filename, i, LandDistrict.GetName(i)));
                    }
                    return res.ToArray();
                }
            }
        }

        /// <summary>
        /// This is used to "sparsely" populate the mruList of sheets
        /// with details about the specific "sheets" it contains.
        /// </summary>
        public Sheet GetSheet(MRUItem item)
        {
            // Opens the first index file whose district matches and searches it for the item's
            // file id. Returns null when no index file exists for that district.
            foreach (IndexFile file in IndexFiles)
            {
                if (file.DistrictID == item.DistrictID)
                {
                    file.Open();
                    return file.Search(item.FileID);
                }
            }
            return null;
        }

        #region RememberSearchHints

        /// <summary>
        /// Guards _SearchHints, which the start-up task fills while image lookups and
        /// AddSearchLocation may read or write it from other threads.
        /// </summary>
        private readonly object HintsLock = new object();

        /// <summary>
        /// Maps district id to disc number to the folder where that disc's XML file was found.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, string>> _SearchHints = new Dictionary<int, Dictionary<int, string>>();

        /// <summary>
        /// Returns an empty string for an unknown district or disc, which GetImages treats as
        /// having no hint.
        /// </summary>
        private string GetSearchHint(int District, int DVD)
        {
            lock (HintsLock)
            {
                if (!_SearchHints.ContainsKey(District))
                    return "";

                if (!_SearchHints[District].ContainsKey(DVD))
                    return "";

                return _SearchHints[District][DVD];
            }
        }

        /// <summary>
        /// Creates the district's map as needed and overwrites any earlier folder recorded for the
        /// disc.
        /// </summary>
        private void AddSearchHint(int District, int DVD, string path)
        {
            lock (HintsLock)
            {
                if (!_SearchHints.ContainsKey(District))
                    _SearchHints.Add(District, new Dictionary<int, string>());

                if (!_SearchHints[District].ContainsKey(DVD))
                    _SearchHints[District].Add(DVD, "");

                _SearchHints[District][DVD] = path;
            }
        }

        #endregion

        /// <summary>
        /// Provide a link to the Registration Data for a LICENCED PERSON
        /// </summary>
        public RegistrationDetails UnRegisteredDetails
        {
            get
            {
                // Reads and writes the stored details through Settings whether or not they have
                // been verified.
                return Settings.RegistrationDetails;
            }
            set
            {
                Settings.RegistrationDetails = value;
            }
        }

        public RegistrationDetails RegisteredDetails
        {
            get
            {
                // Corporate details take precedence. Otherwise this returns the token's details,
                // or null when no token is loaded.
                if (IsCorpLicence)
                    return CorpLicenceFile.Details;
                return RegisteredSecTocken?.Details;
            }
        }

        /// <summary>
        /// Holds a semicolon-separated list. In corporate mode it returns the licence's paths and
        /// ignores writes; in demo mode it returns an empty string and ignores writes; otherwise it
        /// is backed by Settings.SearchPath.
        /// </summary>
        public string SearchPathsInSettingsFile
        {
            get
            {
                if (IsCorpLicence)
                    return CorpLicenceFile.SearchPaths;
                if (IsDemo)
                    return "";
                return Settings.SearchPath;
            }
            set
            {
                if (IsCorpLicence)
                    return;
                if (!IsDemo)
                    Settings.SearchPath = value;
            }
        }

        /// <summary>
        /// A path already in SearchPaths, compared exactly after trimming, is ignored. Otherwise
        /// the list is stored and the folder is scanned at once on the caller's thread. In demo or
        /// corporate mode, the store is ignored but an existing folder is still scanned.
        /// </summary>
        public void AddSearchLocation(string newpath)
        {
            List<string> ls = new List<string>(this.SearchPaths);
            if (!ls.Contains(newpath))
            {
                ls.Add(newpath);
                string s = string.Join(";", ls);

                SearchPathsInSettingsFile = s;

                DirectoryInfo di = new DirectoryInfo(newpath);
                if (di.Exists)
                {
                    OnStartupStatus?.Invoke(this, new StartupStatusEventArgs(LandDistrict.Districts.Length, InitalStartupSteps.Downloading));
                    Recurse(di);
                    OnStartupComplete?.Invoke(this, new EventArgs());
                }
            }
        }

        public bool ExactMatch
        {
            get
            {
                return Settings.ExactMatch;
            }
            set
            {
                Settings.ExactMatch = value;
            }
        }

        public static bool IsDemo
        {
            get
            {
                // Returns true unless a valid corporate licence or a valid token is loaded.
                // IsValid is re-read on every call.
                if (CorpLicenceFile != null && CorpLicenceFile.IsValid)
                    return false;

                if (RegisteredSecTocken != null && RegisteredSecTocken.IsValid)
                    return false;
                return true;
            }
        }

        public IndexFile SelectedDistrict
        {
            // Returns null when the saved district has no index file. In demo mode, that is any
            // saved id other than 0.
            get
            {
                foreach (IndexFile file in IndexFiles)
                {
                    if (file.DistrictID == Settings.SelectedDistrict)
                    {
                        return file;
                    }
                }
                return null;
            }
            set
            {
                // The setter throws when given null.
                Settings.SelectedDistrict = value.DistrictID;
            }
        }

        public string[] SearchPaths
        {
            get
            {
                // Splits on semicolons, drops empty entries, trims each part and removes
                // duplicates while keeping the first order. For "C:\A; C:\A ;D:\B" the result is
                // C:\A and D:\B.
                string[] paths = SearchPathsInSettingsFile.Trim().Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                List<string> ls = new List<string>();
                foreach (string path in paths)
                {
                    string trimmed = path.Trim();
                    if (!ls.Contains(trimmed))
                        ls.Add(trimmed);
                }
                return ls.ToArray();
            }
        }

        public Image LicencedImage
        {
            get
            {
                // Reads the image from the corporate licence, so a corporate licence file must
                // have been loaded.
                return CorpLicenceFile.Image;
            }
        }

        #region File Searching and Extraction

        /// <summary>
        /// Searches depth-first and matches names without regard to case. A folder's own files are
        /// checked before its subfolders, and the first match wins. Folders that cannot be listed
        /// are skipped, and each folder visited is reported through OnOpenImageMessage.
        /// </summary>
        private FileInfo FindFile(DirectoryInfo di, string filename)
        {
            OpenImageMessage("Searching " + di.FullName, false);
            try
            {
                foreach (FileInfo filex in di.GetFiles())
                {
                    if (filex.Name.Equals(filename, StringComparison.OrdinalIgnoreCase))
                        return filex;
                }
            }
            catch { }

            try
            {
                foreach (DirectoryInfo diX in di.GetDirectories())
                {
                    FileInfo res = FindFile(diX, filename);
                    if (res != null)
                        return res;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// BeginInvoke runs GetImages on a thread-pool thread and passes the delegate as the async
        /// state, so the callback can call EndInvoke on it to get the list.
        /// </summary>
        public void GetImagesAsync(Sheet sheet, AsyncCallback callback)
        {
            GetImagesDelegate del = new GetImagesDelegate(GetImages);
            del.BeginInvoke(sheet, callback, del);
        }

        /// <summary>
        /// Returns an empty list when the sheet is null, the library file cannot be found or
        /// opened, or it holds no entry for the file number. Those paths return without raising
        /// OnOpenImageComplete. On success, exactly one image is returned, and the MRU list and
        /// OnMRUChange are updated.
        /// </summary>
        public List<ImageSearchResult> GetImages(Sheet sheet)
        {
            if (sheet == null)
            {
                LogMessage("Error: Sheet not specified when getting Images!");
                return new List<ImageSearchResult>();
            }

            // Notify that we are starting (so that any form elements can be cleared)
            this.OnOpenImageStart?.Invoke(this, new EventArgs());

            // results - could be multiple images (ie. PS111111, P111111, DP111111)
            List<ImageSearchResult> results = new List<ImageSearchResult>();

            FileInfo fi = null;
            LibraryFile LF;
            string libraryFilename = "";
            Stopwatch swOverall = new Stopwatch();
            Stopwatch sW = new Stopwatch();

            swOverall.Start();

            // Demo mode overwrites the caller's sheet district with 0 and always opens the second
            // demo file from the indexes folder.
            if (IsDemo)
            {
                sheet.DistrictID = 0;
                LF = new LibraryFile(Environment.IndexesFolder + RemoteFile.DemoFiles[1].LocalName);
            }
            else
            {
                #region Search for the Library File

                Environment.LogMessage("Finding Library file " + this.GetDVDXmlFile(sheet) + "...");

                sW.Start();

                // We use the Search Hints First
                string hint = GetSearchHint(sheet.DistrictID, sheet.Disc);
                // The hint folder is used only when the library file actually exists there;
                // otherwise the full search below runs.
                if (hint.Length > 0)
                {
                    string p0 = hint.TrimEnd('\\') + "\\" + GetLibraryFilename(sheet);
                    if (File.Exists(p0))
                    {
                        fi = new FileInfo(p0);
                        Environment.LogMessage("Used Hint to find file " + GetDVDXmlFile(sheet) + "...");
                    }
                }

                // Only if we can't find it using the existing Search Hints do we continue looking for it
                if (fi == null)
                {
                    // Searches each configured path in order for the disc's XML file, and takes
                    // the library file name from the folder that holds it. That file's existence
                    // is not checked here, so a missing one shows up when LibraryFile opens it.
                    foreach (string path in this.SearchPaths)
                    {
                        DirectoryInfo di = new DirectoryInfo(path);
                        fi = FindFile(di, GetDVDXmlFile(sheet));
                        if (fi != null)
                        {
                            // the library file sits beside the disc's XML file
                            fi = new FileInfo(Path.Combine(fi.DirectoryName, GetLibraryFilename(sheet)));
                            break;
                        }
                    }
                }

                sW.Stop();

                if (fi == null)
                {
                    Environment.LogMessage("Unable to find Library File " + this.GetDVDXmlFile(sheet) + " in '" + string.Join(", ", SearchPaths) + "'.");
                    OpenImageMessage(this.GetDVDName(sheet) + " not found!", true);
                    return results;
                }

                OpenImageMessage("Found " + GetDVDName(sheet) + ".\r\nOpening Library File...", false);

                Environment.LogMessage("Found " + this.GetDVDXmlFile(sheet) + " in " + sW.Elapsed.TotalSeconds.ToString("0.00") + " seconds.");
                sW.Reset();
                sW.Start();
                // we are about to open a new library file, save its name for later if we have issues with the file opening process
                libraryFilename = GetLibraryFilename(sheet);

                // Update the Cache
                try
                {
                    LF = new LibraryFile(fi.FullName);
                }
                catch (Exception ex)
                {
                    OpenImageMessage("Error Opening Library File '" + fi.DirectoryName + "\\" + libraryFilename + "': " + ex.Message, true);
                    Environment.LogMessage("Error Opening Library File '" + fi.DirectoryName + "\\" + libraryFilename + "': " + ex.Message);
                    return results;
                }
                sW.Stop();

                Environment.LogMessage("Opened " + this.GetLibraryFilename(sheet) + " in " + sW.Elapsed.TotalSeconds.ToString("0.00") + " seconds.");
                #endregion
            }

            OpenImageMessage("Opened " + GetDVDName(sheet) + " Library File.\r\nExtracting Image...", false);
            // Looks the entry up by FileNumber, while the library file name comes from File and
            // the index search uses FileID.
            List<FileEntry> files = LF.GetFiles(sheet.FileNumber);

            // The Empty plan Problem - No Result If Plan Found is Empty File
            if (files.Count == 0)
            {
                Environment.LogMessage("Unable to find " + sheet.FileNumber + " in " + libraryFilename);
                OpenImageMessage("Unable to get file from Library!", false);
                return results;
            }

            ImageSearchResult imageresult;
            string dpx;

            // we might have multiple images now matching the one file number!
            foreach (FileEntry fe in files)
            {
                Environment.LogMessage("Opening Image Stream (" + sheet.PlanSeries + " " + sheet.PlanNumber + ")...");
                imageresult = new ImageSearchResult(sheet);
                sW.Reset();
                sW.Start();
                imageresult.ImageStream = LF.GetImageStream(fe);
                sW.Stop();

                // Update the MRU with locations
                MRUItem.AddItem(sheet, imageresult.ImageStream);


                // Keeps a {0} placeholder so the same text can be formatted with either the
                // extraction time or the overall time.
                dpx = sheet.PlanSeries + sheet.PlanNumber + " (" + Utilities.FormatFileSize(fe.StoredLength, 0) + ")  in {0} seconds.";
                Environment.LogMessage("Extracted " + string.Format(dpx, sW.Elapsed.TotalSeconds.ToString("0.0#")));
                swOverall.Stop();
                Environment.LogMessage("Searched and Retrieved " + string.Format(dpx, swOverall.Elapsed.TotalSeconds.ToString("0.0#")));
                OpenImageMessage("Retrieved " + string.Format(dpx, swOverall.Elapsed.TotalSeconds.ToString("0.0#")), false);

                results.Add(imageresult);
                // Stops after the first entry, so at most one image is returned even when several
                // entries match.
                break;
            }

            OnMRUChange?.Invoke(this, new EventArgs());

            OnOpenImageComplete?.Invoke(this, new EventArgs());

            return results;
        }

        public string GetDVDName(Sheet sheet)
        {
            // For district 3, disc 7 this gives the district's name followed by " DVD 7".
            return LandDistrict.GetName(sheet.DistrictID) + " DVD " + sheet.Disc.ToString();
        }

        public string GetLibraryFilename(Sheet sheet)
        {
            // Pads the district to two digits and File to three, so district 3 with file 45 gives
            // 03_045.dat.
            return sheet.DistrictID.ToString("00") + "_" + sheet.File.ToString("000") + ".dat";
        }

        public string GetDVDXmlFile(Sheet sheet)
        {
            // Pads the disc to two digits after the district name and a space, so disc 7 gives the
            // name followed by " 07.xml". FindFile matches this exact name, whereas Recurse
            // identifies discs by file content.
            return LandDistrict.GetName(sheet.DistrictID) + " " + sheet.Disc.ToString("00") + ".xml";
        }
        #endregion
        /// <summary>
        /// Send InitalStartupStep and SubStep information - used by additional methods to update core
        /// </summary>
        private void SendStartupMessage(string message, string subpart)
        {
            // The log gets the message and sub-part joined by a space, while listeners get them on
            // two lines. Trim drops the leftover separator when the sub-part is empty.
            Environment.LogMessage((message + " " + subpart).Trim());

            if (this.OnStartupMessage != null)
                OnStartupMessage(this, new MessageEventArgs((message + "\r\n" + subpart).Trim(), false));
        }

        private void OpenImageMessage(string message, bool Error)
        {
            // The Error flag lets listeners tell failures apart from progress text.
            if (this.OnOpenImageMessage != null)
                OnOpenImageMessage(this, new MessageEventArgs(message, Error));
        }

        /// <summary>
        /// We delegate these to the base application so that we can get a proper Settings Control for each OS.
        /// </summary>
        public string UserSelectedPrinter
        {
            get
            {
                return Settings.UserSelectedPrinter;
            }
            set
            {
                Settings.UserSelectedPrinter = value;
            }
        }
        public string UserSelectedPaperSize
        {
            get
            {
                return Settings.UserSelectedPaperSize;
            }
            set
            {
                Settings.UserSelectedPaperSize = value;
            }
        }

        public bool UserSelectedLandscape
        {
            get
            {
                return Settings.UserSelectedLandscape;
            }
            set
            {
                Settings.UserSelectedLandscape = value;
            }
        }

        public void UpdateUISize(Rectangle r)
        {
            // Only passes the rectangle on to OnSizeChanged subscribers.
            OnSizeChanged?.Invoke(this, new SizeEventArgs(r));
        }
    }
}
