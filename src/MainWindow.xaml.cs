/*
 * Installs or updates the application from a WPF window whose constructor does all the work: it
 * hooks a crash dialog, starts a spinning border, registers file associations, pings a counter URL
 * and then chooses between install and update. Both paths resolve redirects with HEAD requests and
 * download a zip asynchronously through WebClient. The completion event then extracts the zip into
 * Program Files on a background task. The shared `state` field steers both the folder preparation
 * before extraction and the final step. An install adds a logon Run entry and an uninstall entry,
 * then launches the app; an update only relaunches it. A failed extraction starts the download
 * again.
 */
using System;
using System.IO;
using IWshRuntimeLibrary;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Diagnostics;
using System.ComponentModel;
using Microsoft.Win32;

namespace Updater___Installer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        static string AppLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Scene Flow");
        /// <summary>
        /// SpecialFolder.Personal resolves to the user's Documents folder, so the downloaded zip
        /// lands there rather than under AppData.
        /// </summary>
        static string AppdataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        static string SpecificAppdata = Path.Combine(AppdataDirectory, "Scene Flow");

        static string TempDir = Path.GetTempPath();
        string LatestVersionPath = Path.Combine(SpecificAppdata, "LatestVersion.zip");
        string DownloadLink = "https://cdn.valvitor.example/SceneFlow/LatestVersionApp.zcf";
        private DispatcherTimer Animation;
        private double TransAngle = 0;
        /// <summary>
        /// Holds "Install" or "Update" once InstallOrUpdate has run, and is read by Unzip after the
        /// download finishes.
        /// </summary>
        private string state;
        public MainWindow()
        {
            // ManageExceptions runs before the rest so that failures in the later steps reach the
            // crash dialog. LogDownload goes last because it is what starts the install or update.
            InitializeComponent();
            ManageExceptions();
            InitilizeAnimation();
            Associate();          
           Askforindev();
            LogDownload();
        }


        private void Associate()
        {
            LogToTextBlock("Associated .sft and .ddw files with scene flow");
            string ProgramInstallLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Scene Flow\Scene Flow.exe");
            FileAssociation.SetAssociation(".sft", "SceneFlow.Theme", ProgramInstallLocation, "A Flowing Theme");
            // Both extensions share the ProgID "SceneFlow.Theme", so this second call overwrites
            // the description the first one wrote, and both types end up as "Windows Dynamic
            // Theme".
            FileAssociation.SetAssociation(".ddw", "SceneFlow.Theme", ProgramInstallLocation, "Windows Dynamic Theme");

        }

        private void Askforindev()
        {
          
        }
        public void ManageExceptions()
        {
            AppDomain CurrentDomain = AppDomain.CurrentDomain;
            CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyHandler);

        }
        /// <summary>
        /// Reports the crashing exception's message and the method that threw it in a message box,
        /// then ends the application.
        /// </summary>
        static void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e  = (Exception)args.ExceptionObject;
            MessageBox.Show(e.Message + Environment.NewLine + e.TargetSite + Environment.NewLine + e.Data, "Scene Flow has crashed");

            Application.Current.Shutdown();
        }

        private void InstallOrUpdate()
        {
            LogToTextBlock("Starting");
            
            // Only the first process named "Scene Flow" is killed. When none is running, indexing
            // [0] throws and the empty catch moves on.
            try
            {
                var RunningProcess = Process.GetProcessesByName("Scene Flow");
                RunningProcess[0].Kill();
            }
            catch { }

            if (Directory.Exists(AppLocation))
            {
                int file_count = 0;
                DirectoryInfo dir = new DirectoryInfo(AppLocation);
                // GetFiles is not recursive, so only files directly in the install folder are
                // counted, not files in subfolders.
                foreach (FileInfo FIinDir in dir.GetFiles())
                {
                    file_count++;

                }

                // A folder with zero or one top-level file is treated as no real install and is
                // wiped. For example, one leftover file means an install, while five files mean an
                // update.
                if (file_count <= 1 || file_count == 0)
                {
                    Directory.Delete(AppLocation, true);
                    Install();
                    // state is assigned after Install has started the download. WebClient raises
                    // its completion event through the UI dispatcher, so Unzip runs only after
                    // this method and the constructor have returned.
                    state = "Install";

                    Directory.CreateDirectory(SpecificAppdata);
                }
                else
                {
                    update();
                    state = "Update";


                }
            }
            else
            {
                Install();
                state = "Install";
                Directory.CreateDirectory(SpecificAppdata);

            }
        }

        private void LogDownload()
        {   if (Environment.MachineName != "EVVIVEX") // I don't want to increase mine
            { 
            // The request blocks the UI thread while the window is still being constructed.
            try
            {
                //  This client was chosen because it can easily handle both HTTP and HTTPS GET requests
                string url = "http://cdn.valvitor.example/SceneFlow/dwn_count.php?action=add";
                WebClient client = new WebClient();
                string response = client.DownloadString(url);


                // Only the exact reply "Complete" continues to InstallOrUpdate. Any other reply
                // leaves the window open with nothing further started.
                if (response == "Complete")
                {
                    Debug.WriteLine("Update Logged");

                    InstallOrUpdate();

                }
            }
            catch (Exception ex)
            {
                // The inner exception is preferred when present, since it usually carries the more
                // specific cause, such as the network error under a WebException.
                MessageBox.Show((ex.InnerException ?? ex).Message);
                Application.Current.Shutdown();
            }
            }else
            {
                InstallOrUpdate();
            }

        }
        /// <summary>
        /// The directory itself is not created on this path before the download; Unzip creates it
        /// before extracting.
        /// </summary>
        private void Install()

        {
            TopText.Text = "Scene flow will be installed";
            CreateProgramFileDirectory();
        }
        private void CreateProgramFileDirectory()
        {

            LogToTextBlock("Creating directory: " + AppLocation);

            DownloadFile(DownloadLink, LatestVersionPath);
        }

        private void RegistryAndControlPanel()
        {
            LogToTextBlock("Setting app to start with windows");

            string UninstallExeLocation = Path.Combine(AppLocation, "Uninstaller.exe");
            string AppExe = Path.Combine(AppLocation, "Scene Flow.exe");

            // A Run value under HKEY_CURRENT_USER launches the executable at logon for the current
            // user only.
            RegistryKey runGroup = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true); // get the windows key
            runGroup.SetValue("Scene Flow", AppExe);

            string appName = "Scene Flow";
            string Displayicon = Path.Combine(AppLocation, "turquoise.ico");

            // The uninstall entry goes under HKEY_LOCAL_MACHINE, which needs elevated rights,
            // unlike the Run value above.
            RegisterControlPanelProgram(appName, AppLocation, Displayicon, UninstallExeLocation);

            InstallProgressBar.Value = 100;
            LogToTextBlock("Install Complete");
            Process.Start(AppExe);

            Application.Current.Shutdown();
        }


        private void update()
        {
            TopText.Text = "Scene flow will be updated";
            LogToTextBlock("Downloading Update...");
            DownloadFile(DownloadLink, LatestVersionPath);
        }

        private void DownloadFile(string URL, string Path)

        {
            // Each call builds a new client and subscribes its own handlers, so a retry does not
            // attach duplicate handlers to an earlier client.
            using (WebClient wc = new WebClient())
            {

                wc.DownloadProgressChanged += Wc_DownloadProgressChanged;
                wc.DownloadFileCompleted += Wc_DownloadFileCompleted;
                // Redirects are resolved synchronously on the UI thread before the asynchronous
                // download begins.
                wc.DownloadFileAsync(new Uri(GetFinalRedirect(URL)), Path);
            }
        }

        /// <summary>
        /// The event's error and cancel flags are not read; a bad or partial download shows up as a
        /// failed extraction instead.
        /// </summary>
        private void Wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Progress runs on a 0–150 scale: the download fills 0–100, extraction adds 40 and
            // deleting the zip adds 5, giving 145 before an install sets the value to 100.
            InstallProgressBar.Maximum = 150;
            try
            {
                Unzip(LatestVersionPath, AppLocation);
            }
            catch (Exception)
            {

                LogToTextBlock("Download failed, retrying...");
                DownloadFile(DownloadLink, LatestVersionPath);
            }
        }

        private void Wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            InstallProgressBar.Value = e.ProgressPercentage;

            ProgressText.Text = "Downloading: " + e.ProgressPercentage + "%";
        }
        public async void Unzip(string zipFile, string Destination)
        {
            ProgressText.Text = "Extracting ...";

            if (Directory.Exists(AppLocation) && state == "install")
            {
                Directory.Delete(AppLocation, true);
                Directory.CreateDirectory(AppLocation);


            }
            else if (!Directory.Exists(AppLocation) && state == "install")



                Directory.CreateDirectory(AppLocation);
            else if (Directory.Exists(AppLocation) && state != "install")
            {
                // Only top-level files are deleted. ExtractToDirectory refuses to overwrite
                // existing files, so files left in subfolders can make the extraction fail.
                DirectoryInfo di = new DirectoryInfo(AppLocation);

                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();

                }
            }
            
                // The extraction runs on a thread-pool task. Await resumes on the UI thread, so
                // the code after it can update controls.
                var task = new Task<bool>(() => UnZipFile(zipFile, Destination));
                task.Start();

                bool isComplete = await task;
                if (isComplete)
                {
                    LogToTextBlock("Extraction complete");
                    AddProgress(40);
                    if (System.IO.File.Exists(LatestVersionPath))
                    {
                        // The zip is removed so that a later run downloads afresh instead of
                        // finding a stale archive.
                        System.IO.File.Delete(LatestVersionPath);
                    }
                    LogToTextBlock("Deleted downloaded File");
                    AddProgress(5);
                    // "Install" goes through the registry setup and its own shutdown. Any other
                    // value only relaunches the app, and a failure to start it is ignored.
                    if (state == "Install")
                    {
                        RegistryAndControlPanel();

                    }
                    else
                    {
                        LogToTextBlock("Update Complete");
                        string AppExe = Path.Combine(AppLocation, "Scene Flow.exe");
                        try
                        {
                            Process.Start(AppExe);
                        }
                        catch { }

                        Application.Current.Shutdown();
                    }
                    CreateIcon();

                }
                else
                {

                    LogToTextBlock("Download failed, retrying...");
                    DownloadFile(DownloadLink, LatestVersionPath);
                }

            
        }
        /// <summary>
        /// Any extraction error is turned into false, which makes Unzip start the download again.
        /// </summary>
        public bool UnZipFile(string ZipFilePath, string Destination)
        {
            try
            {
                ZipFile.ExtractToDirectory(ZipFilePath, Destination);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void LogToTextBlock(string Text)
        {
            // Each entry is preceded by a newline, so the log's first line stays blank.
            LogTextBlock.Text = LogTextBlock.Text + Environment.NewLine + Text;
        }
        private void AddProgress(int Progress)
        {
            InstallProgressBar.Value += Progress;
        }

        /// <summary>
        /// Writes the entry that Programs and Features reads. ExpandString lets the location and
        /// uninstall command contain %VARIABLE% references that Windows expands.
        /// </summary>
        public static void RegisterControlPanelProgram(string appName, string installLocation, string displayicon, string uninstallString)
        {
            try
            {
                const string uninstallRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey uninstallRegistryKey = Registry.LocalMachine.OpenSubKey(uninstallRegistryKeyPath, true);
                RegistryKey currentAppKey = uninstallRegistryKey.CreateSubKey(appName);

                currentAppKey.SetValue("DisplayName", appName, RegistryValueKind.String);
                currentAppKey.SetValue("Publisher", "Valvitor from Tunisia", RegistryValueKind.String);
                currentAppKey.SetValue("InstallLocation", installLocation, RegistryValueKind.ExpandString);
                currentAppKey.SetValue("DisplayIcon", displayicon, RegistryValueKind.String);
                currentAppKey.SetValue("UninstallString", uninstallString, RegistryValueKind.ExpandString);
                currentAppKey.SetValue("DisplayVersion", "Check the program", RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

       

        private void InitilizeAnimation()
        {
            var radianBrush = new LinearGradientBrush();
            // Offsetting black at 1.2 keeps the visible band from ever reaching pure black: at
            // offset 1 the colour is 1/1.2 of the way from the glass colour.
            SolidColorBrush GlassBrush = (SolidColorBrush)SystemParameters.WindowGlassBrush;
            radianBrush.GradientStops.Add(new GradientStop(GlassBrush.Color, 0));
            radianBrush.GradientStops.Add(new GradientStop(Colors.Black, 1.2));

   
            AnimationBorder.BorderBrush = radianBrush;

            Animation = new DispatcherTimer();
            // 10 degrees every 45 ms is about 222 degrees a second, so one full turn takes 36
            // ticks, or about 1.6 seconds.
            Animation.Interval = TimeSpan.FromMilliseconds(45);
            Animation.Tick += Animation_Tick;
            Animation.Start();


        }
        private void Animation_Tick(object sender, EventArgs e)
        {
            TransAngle += 10.0;
            RotateTransform transform = new RotateTransform();
            // RelativeTransform uses brush-relative coordinates, so 0.5/0.5 rotates the gradient
            // around the border's centre.
            transform.CenterX = 0.5;
            transform.CenterY = 0.5;
            transform.Angle = TransAngle;
            AnimationBorder.BorderBrush.RelativeTransform = transform;
        }

        private void CreateIcon()
        {
            WshShell shell = new WshShell(); //Create a new WshShell Interface
           
            
            // The shortcut goes into the current user's Start Menu Programs folder.
            string ShortcutLocation = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + @"\Programs\Scene Flow.lnk";
            Debug.WriteLine(ShortcutLocation);

            string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string SceneFlowFolder = Path.Combine(ProgramFiles, "Scene Flow");
            string SceneFlowExe = Path.Combine(SceneFlowFolder, "Scene Flow.exe");
            // Any existing shortcut is deleted first so the saved link always carries the current
            // target and working folder.
            if (System.IO.File.Exists(ShortcutLocation))
            {
                System.IO.File.Delete(ShortcutLocation);
            }

            IWshShortcut link = (IWshShortcut)shell.CreateShortcut(ShortcutLocation); //Create a new Shortcut
            link.TargetPath = SceneFlowExe; //Set the target executable for the shortcut
            link.Description = "Dynamic wallpapers made easy "; //Set the description of the shortcut
            link.WorkingDirectory = SceneFlowFolder;
            link.Save(); //Save the Shortcut to the given path  
        }

   

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window-wide handler subscribed here calls DragMove, so left-button presses
            // anywhere in the window start a drag after the first press on this panel.
            this.PreviewMouseLeftButtonDown += (s, eventt) => DragMove();
        }

        /// <summary>
        /// Follows HTTP redirects by hand with HEAD requests until a non-redirect answer arrives,
        /// and returns the final URL. A WebException, which GetResponse throws for error statuses,
        /// returns the last URL reached. Any other exception returns null.
        /// </summary>
        public static string GetFinalRedirect(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            // The counter is tested after each pass and starts at 8, so at most 9 requests are
            // made before the last URL is returned.
            int maxRedirCount = 8;  // prevent infinite loops
            string newUrl = url;
            do
            {
                HttpWebRequest req = null;
                HttpWebResponse resp = null;
                try
                {
                    req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "HEAD";
                    req.AllowAutoRedirect = false;
                    resp = (HttpWebResponse)req.GetResponse();
                    switch (resp.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            return newUrl;
                        case HttpStatusCode.Redirect:
                        case HttpStatusCode.MovedPermanently:
                        case HttpStatusCode.RedirectKeepVerb:
                        case HttpStatusCode.RedirectMethod:
                            newUrl = resp.Headers["Location"];
                            if (newUrl == null)
                                return url;

                            if (newUrl.IndexOf("://", System.StringComparison.Ordinal) == -1)
                            {
                                // Doesn't have a URL Schema, meaning it's a relative or absolute URL
                                Uri u = new Uri(new Uri(url), newUrl);
                                newUrl = u.ToString();
                            }
                            break;
                        default:
                            // Any other status, such as 304, stops the chain at the current URL.
                            return newUrl;
                    }
                    url = newUrl;
                }
                catch (WebException)
                {
                    // Return the last known good URL
                    return newUrl;
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    // Closing each response frees its connection before the next request is made.
                    if (resp != null)
                        resp.Close();
                }
            } while (maxRedirCount-- > 0);

            return newUrl;
        }
    }
}
