/*
 * Adds a time tracker to the Visual Studio shell: toolbar commands let the user pick a project and
 * a service from combo boxes, start and stop timing, and upload each finished segment through the
 * api object. Login is lazy: the first action that needs it calls VerifyCredentials, which also
 * runs the one-time check for a saved session and enables the commands that start disabled. While
 * a new session is timed, a file in a temp folder records its start, project and service, so the
 * restore command can resume it after a restart. Shared fields drive the flow: isTiming and
 * timingStart feed a one-second timer that redraws the elapsed time, and isLoading makes other
 * callbacks back off during login. Stopping deletes the file, optionally asks for an annotation,
 * uploads and resets the segment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows; // MessageBox
using System.Threading;
using System.Threading.Tasks;
using AmCharts.Windows.QuickCharts;
using ObviDor;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Renbezo.TelviVanTimeTracker.ViewModels;
using Window = System.Windows.Window;

namespace Renbezo.TelviVanTimeTracker
{
    
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell.
    ///
    /// To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file
    ///
    /// To use the PackageRegistration and the ProvideMenuResource attributes, both the &lt;ProjectReference&gt; to
    /// Microsoft.VisualStudio.Shell.dll and the &lt;SDKReference&gt; to Microsoft.VSSDK.BuildTools must
    /// have their "Embed Interop Types" property set to false.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [ProvideOptionPage(typeof(OptionsPage), "Telvivan", "Login details", 0, 0, true)]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    [Guid(GuidList.GuidTelviVanTimeTrackerPkgString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    public sealed class TelviVanTimeTrackerPackage : Package, IDisposable
    {
        #region Private fields

        /// <summary>
        /// Acquired around the LogOn call in VerifyCredentials and released in that method's
        /// finally block; disposed together with the package.
        /// </summary>
        private readonly Mutex mutex = new Mutex();
        /// <summary>
        /// Client for the remote service; its Projects, Services and Customers maps (numeric id to
        /// name) feed the combo lists and GetObjectId, and it performs login, refresh, creation and
        /// upload.
        /// </summary>
        private readonly TelvivanApi api = new TelvivanApi(); 
        /// <summary>
        /// Created stopped in the constructor; StartTiming sets it to fire every second to redraw
        /// the elapsed time, and StopTiming stops it again.
        /// </summary>
        private readonly Timer uiTimer;
        /// <summary>
        /// Single empty entry put first in both combo lists, so the user can choose no project or
        /// no service; that choice stores an empty name, which GetObjectId turns into a null id.
        /// </summary>
        private readonly List<string> emptyStringList = new List<string>(new[] { string.Empty });
        /// <summary>
        /// Folder for session files; it is created on the first credential check, before
        /// CheckTemporaryFile lists it.
        /// </summary>
        private readonly string tempDirectory = Path.Combine(Path.GetTempPath(), "Telvivan");
        /// <summary>
        /// Path of the session file for the current or restored session; it stays empty until a
        /// file is created or found, and DeleteTemporaryFile does nothing while no file exists at
        /// this path.
        /// </summary>
        private string tempFileName = string.Empty;
        /// <summary>
        /// Makes InitializeBeforeLogin run only on the first VerifyCredentials call that has both a
        /// username and a password, whether or not that login then succeeds.
        /// </summary>
        private bool isFirstLogin = true;
        private OleMenuCommand serviceCombo;
        private OleMenuCommand projectCombo;
        private OleMenuCommand projectComboListCommand;
        private OleMenuCommand serviceComboListCommand;
        private OleMenuCommand refreshCommand;
        private OleMenuCommand toggleTimingCommand;
        /// <summary>
        /// Current combo choices; StartTiming copies them into the segment fields, so changing a
        /// combo later does not alter a running segment.
        /// </summary>
        private string selectedProject = string.Empty;
        private string selectedService = string.Empty;
        /// <summary>
        /// Start of the running segment, null when idle; read by the timer thread and by
        /// StopTiming, cleared by ResetTiming.
        /// </summary>
        private DateTime? timingStart;
        /// <summary>
        /// isTiming selects start or stop in ToggleTimingCallback; isLoading is true only while a
        /// login call is in progress.
        /// </summary>
        private bool isTiming, isLoading;
        /// <summary>
        /// Names of the running segment, used for the session file, the annotation dialog and the
        /// upload ids; ResetTiming empties them.
        /// </summary>
        private string timingSegmentProject;
        private string timingSegmentService;
        private bool isDisposed;
        private OleMenuCommand reportsCommand;
        /// <summary>
        /// Hidden until InitializeBeforeLogin finds a saved session file.
        /// </summary>
        private OleMenuCommand restoreCommand;

        #endregion

        #region Ctor

        public TelviVanTimeTrackerPackage()
        {
            // A Timer built from only a callback has an infinite due time, so it does not fire
            // until StartTiming calls Change.
            this.uiTimer = new Timer(this.UiTimerCallback);
            new AreaGraph();
        }

        #endregion

        #region IDispose implementation

        /// <summary>
        /// [Suppress message reason: Implementing IDisposable does not force invoking the destructor.]
        /// </summary>
        public void Dispose()
        {
            // Later calls return here once Dispose(bool) has set the flag, so the timer and mutex
            // are disposed once.
            if (this.isDisposed)
            {
                return;
            }
            this.Dispose(true);
        }

        /// <summary>
        /// The timer and mutex are disposed only when disposing is true; the flag is set in both
        /// cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                this.uiTimer.Dispose();
                this.mutex.Dispose();
            }
            this.isDisposed = true;
        }

        #endregion

        #region Package Methods

        /////////////////////////////////////////////////////////////////////////////
        // Overriden Package Implementation

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            // Without the command service no command is registered and no startup banner is
            // written.
            OleMenuCommandService mcs = this.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (mcs == null)
            {
                return;
            }

            CommandID toggleTimingCommandID = new CommandID(GuidList.GuidTelviVanTimeTrackerCmdSet, 0x0100);
            // Timing, both combos, both list commands and reports start disabled and are enabled
            // only after a successful login in VerifyCredentials; refresh is left enabled, so it
            // is one way for the user to trigger that first login.
            this.toggleTimingCommand = new OleMenuCommand(this.ToggleTimingCallback, toggleTimingCommandID) { Enabled = false };
            mcs.AddCommand(this.toggleTimingCommand);

            // Project combobox.
            CommandID projectComboCommandID = new CommandID(GuidList.GuidTelviVanTimeTrackerCmdSet, 0x0101);
            this.projectCombo = new OleMenuCommand(this.ProjectComboSelectionCallback, projectComboCommandID) { Enabled = false };
            mcs.AddCommand(this.projectCombo);

            // Project combobox: get list.
            CommandID projectComboListCommandId = new CommandID(GuidList.GuidTelviVanTimeTrackerCmdSet, 0x1080);
            // The drop-down list of the project combo comes from this separate command, which
            // fills an OutValue; the combo command itself reports the current text and receives
            // new choices.
            this.projectComboListCommand = new OleMenuCommand(this.ProjectComboListCallback, projectComboListCommandId) { Enabled = false };
            mcs.AddCommand(this.projectComboListCommand);
            
            CommandID serviceComboCommandID = new CommandID(GuidList.GuidTelviVanTimeTrackerCmdSet, 0x0102);
            this.serviceCombo = new OleMenuCommand(this.ServiceComboSelectionCallback, serviceComboCommandID) { Enabled = false };
            mcs.AddCommand(this.serviceCombo);

            CommandID serviceComboListCommandId = new CommandID(GuidList.GuidTelviVanTimeTrackerCmdSet, 0x1090);
            this.serviceComboListCommand = new OleMenuCommand(this.ServiceComboListCallback, serviceComboListCommandId) { Enabled = false };
            mcs.AddCommand(this.serviceComboListCommand);

            CommandID refreshCommandId = new CommandID(GuidList.GuidTelviVanTimeTrackerCmdSet, 0x0103);
            // No Enabled setting here, so refresh is usable before login.
            this.refreshCommand = new OleMenuCommand(this.RefreshCallback, refreshCommandId);
            mcs.AddCommand(this.refreshCommand);

            var reportsCommandId = new CommandID(GuidList.GuidTelviVanTimeTrackerCmdSet, 0x0104);
            this.reportsCommand = new OleMenuCommand(this.ReportsCallback, reportsCommandId) { Enabled = false };
            mcs.AddCommand(this.reportsCommand);

            var restoreCommandId = new CommandID(GuidList.GuidTelviVanTimeTrackerCmdSet,
                0x0105);
            // Restore is hidden rather than disabled; InitializeBeforeLogin makes it visible only
            // when a saved session exists.
            this.restoreCommand = new OleMenuCommand(this.RestoreCallback, restoreCommandId) {Visible = false};
            mcs.AddCommand(this.restoreCommand);

            // This message ends with its own newline, so the newline WriteToOutputPane adds leaves
            // a blank line after it.
            WriteToOutputPane("TelviVan Time Tracker - Startup successful\n");
            WriteToOutputPane($"\tRelease name: {ReleaseInfo.ReleaseCodeName}");
            WriteToOutputPane($"\t\"{ReleaseInfo.ReleaseAdditionInfo}\"");
            WriteToOutputPane($"\tVersion: {ReleaseInfo.Version}");
            WriteToOutputPane(string.Empty);
        }

        protected override int QueryClose(out bool canClose)
        {
            if (this.isTiming)
            {
                var result = MessageBox.Show("Timing is in progress. Closing the IDE will cause the timing to stop. Do you want to upload this time segment before exiting?", "Telvivan Time Tracker", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // QueryClose is synchronous, so the upload is run through the joinable task
                    // factory, which waits for it while the UI thread stays free for the
                    // annotation dialog.
                    ThreadHelper.JoinableTaskFactory.Run(() => this.StopTiming());
                }
            }
            // canClose is always true, so closing is never blocked; another component can still
            // cancel it, so the timer is left to Dispose.
            canClose = true;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Writes a string to the TelviVan output window pane, creating the pane if it does not exist yet.
        /// </summary>
        /// <param name="message">The message to write to the output window</param>
        private static void WriteToOutputPane(string message)
        {
            // The global service is used because this method is static and cannot use the
            // package's own GetService.
            var outputWindow = GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow;
            // Fixed pane GUID, so every call writes to the same TelviVan pane.
            var telviVanPaneGuid = new Guid("{1CF6B28D-37AF-4C59-B83E-DDC58B13800E}");

            // Ensure that we have our output window pane.
            Trace.Assert(outputWindow != null, "outputWindow != null");
            IVsOutputWindowPane telviVanPane;
            // GetPane fails while the pane does not exist yet; CreatePane then makes it visible
            // (1) and not cleared with the solution (0), and the pane is fetched again.
            if (outputWindow.GetPane(ref telviVanPaneGuid, out telviVanPane) != VSConstants.S_OK)
            {
                var result = outputWindow.CreatePane(ref telviVanPaneGuid, "TelviVan", 1, 0);
                if (result != VSConstants.S_OK)
                {
                    Trace.WriteLine("Unable to create the output pane.");
                    return;
                }
                outputWindow.GetPane(ref telviVanPaneGuid, out telviVanPane);
            }

            // Each message gets exactly one trailing newline, so an empty message writes a blank
            // line.
            telviVanPane.OutputString(message + "\n");
        }

        private static string ExceptionToMessage(Exception exception)
        {
            // GetBaseException follows InnerException to the innermost exception, so a wrapped
            // error from an async call reports its root message and stack trace.
            var baseException = exception.GetBaseException();
            return $"An exception has occured in the TelviVan API:\n\tMessage: {baseException.Message}\n\n\tStack trace: {baseException.StackTrace}";
        }

        /// <summary>
        /// Returns the newest session in the folder, or null when the folder is empty;
        /// Directory.GetFiles throws if the folder is missing, which is why InitializeBeforeLogin
        /// creates it first.
        /// </summary>
        private SessionInfo CheckTemporaryFile()
        {
            var files = Directory.GetFiles(this.tempDirectory);
            var mostRecentFile = files.OrderByDescending(File.GetCreationTime).FirstOrDefault();

            if (mostRecentFile == null)
            {
                return null;
            }

            // A restored session is timed under this file, so stopping it deletes the file.
            this.tempFileName = mostRecentFile;

            // Reads the "ticks|project|service" text written by CreateTemporaryFile; empty names
            // give a text such as "123||", which still splits into three parts.
            var contents = File.ReadAllText(mostRecentFile).Split('|');
            var timeValueText = contents[0];
            var project = contents[1];
            var service = contents[2];

            // Only the newest file is kept: with files a and b where b was created later, b is
            // loaded and a is deleted.
            foreach (var file in files.Except(new List<string>{ mostRecentFile }))
            {
                File.Delete(file);
            }

            // FromBinary reverses ToBinary and restores the same DateTimeKind, so a start taken
            // from DateTime.Now comes back as local time.
            return new SessionInfo
            {
                Time = DateTime.FromBinary(long.Parse(timeValueText)),
                ProjectName = project,
                ServiceName = service
            };
        }

        #endregion

        #region Callback controls

        /// <summary>
        /// The folder is read again instead of reusing the result from InitializeBeforeLogin, so
        /// the newest file at click time is used and tempFileName points at it.
        /// </summary>
        private async void RestoreCallback(object sender, EventArgs e)
        {
            var sessionInfo = this.CheckTemporaryFile();
            if (sessionInfo == null)
            {
                return;
            }
            // Checked after CheckTemporaryFile has already set tempFileName to the saved file.
            if (this.isTiming)
            {
                MessageBox.Show("Another timing session is in progress. You must finish the active seesion before you can resume a previous session.", "Telvivan", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var proceed = MessageBox.Show($"Unfinished session found. The session started at {sessionInfo.Time} (project: {sessionInfo.ProjectName}, service: {sessionInfo.ServiceName}). Do you wish to continue the session?", "Telvivan", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (proceed != MessageBoxResult.Yes)
            {
                return;
            }
            
            // No new file is written (createTempFile is false) because the found file already
            // records this session; StartTiming can still refuse when loading or when credentials
            // are missing.
            await this.StartTiming(sessionInfo.Time, sessionInfo.ProjectName, sessionInfo.ServiceName);
        }

        private async void ToggleTimingCallback(object sender, EventArgs e)
        {
            if (!this.isTiming)
            {
                // A new session starts now with the current combo choices and writes its own
                // session file.
                await this.StartTiming(DateTime.Now, this.selectedProject, this.selectedService, true);
            }
            else
            {
                await this.StopTiming();
            }
        }

        /// <summary>
        /// Stops timing in a fixed order: remove the session file and stop the display, drop
        /// segments under a minute, optionally ask for an annotation, upload, then reset the
        /// segment fields.
        /// </summary>
        private async Task StopTiming()
        {
            // Register the new time segment.
            var now = DateTime.Now;

            // Removed first, so a discarded, cancelled or failed upload leaves no session to
            // restore.
            this.DeleteTemporaryFile();
            this.isTiming = false;
            this.toggleTimingCommand.Checked = false;
            // Timeout.Infinite for both due time and period stops further timer callbacks.
            this.uiTimer.Change(Timeout.Infinite, Timeout.Infinite);
            WriteToOutputPane(string.Format("Tracking stopped at {0}", now.ToString("HH:mm:ss")));
            var options = (OptionsPage)this.GetDialogPage(typeof(OptionsPage));
            string annotation = string.Empty;
            Trace.Assert(this.timingStart != null, "Invalid timing start time.");
            var difference = now.Subtract(this.timingStart.Value);

            // For example 09:00:00 to 09:00:45 is 45 seconds and is discarded; 60 seconds or more
            // goes on to upload.
            if (difference.TotalSeconds < 60.0)
            {
                WriteToOutputPane("The tracked period is too short for TelviVan to accept. It will be discarded.");
                this.ResetTiming();
                return;
            }

            // With annotations suppressed, the segment is uploaded with an empty annotation and no
            // dialog.
            bool upload = options.SuppressAnnotation;
            // When the dialog is closed without confirming, upload stays false.
            if (!options.SuppressAnnotation)
            {
                // The annotation dialog is WPF UI, so it is shown through the shell's UI-thread
                // invoker.
                ThreadHelper.Generic.Invoke(() =>
                {
                    var annotationWindow = new AnnotationWindow();
                    var dataContext = (AnnotationViewModel)annotationWindow.DataContext;
                    dataContext.SegmentStart = this.timingStart.Value;
                    dataContext.SegmentEnd = now;
                    // Hours and minutes only: 1 h 5 min 30 s shows as 01:05.
                    dataContext.Duration = difference.ToString("hh\\:mm");
                    dataContext.Client = this.timingSegmentProject;
                    dataContext.Service = this.timingSegmentService;
                    if (annotationWindow.ShowDialog() != true)
                    {
                        return;
                    }
                    annotation = dataContext.Annotation;
                    upload = true;
                });
            }
            // A cancelled dialog ends here without upload and without ResetTiming, so timingStart
            // and the segment names stay set until the next StartTiming overwrites them.
            if (!upload)
            {
                return;
            }
            WriteToOutputPane("Uploading time segment data...");
            try
            {
                // Empty or unknown names become null ids through GetObjectId; the return value
                // reports whether the service accepted the segment.
                var success = await this.api.UploadTimeSegment(
                    this.timingStart.Value,
                    now,
                    annotation,
                    this.GetObjectId(this.timingSegmentProject, ObjectType.Project),
                    this.GetObjectId(this.timingSegmentService, ObjectType.Service));
                WriteToOutputPane(success ? "Upload successful." : "Upload unsuccessful.");
            }
            catch (Exception exception)
            {
                WriteToOutputPane(ExceptionToMessage(exception));
                MessageBox.Show("An exception has occured in the TelviVan API. Details have been logged to the TelviVan output pane. If this problem persists, contact the extension manufacturer.", "TelviVan Time Tracker", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // Reached after success, an unsuccessful result or a caught exception.
            this.ResetTiming();
        }

        /// <summary>
        /// Starts a segment only when no login is in progress and credentials pass; it then
        /// snapshots the names, marks timing, optionally writes the session file and starts the
        /// one-second display.
        /// </summary>
        private async Task StartTiming(DateTime time, string project, string service, bool createTempFile = false)
        {
            Trace.Assert(time != null, "StartTiming called with time == null");

            // Verify initialization.
            if (this.isLoading)
            {
                MessageBox.Show("TelviVan API is loading. Stand by, please...", "TelviVan Time Tracker", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Non-silent, so missing credentials show a message box; the call may log in and, the
            // first time, run the saved-session check.
            if (!await this.VerifyCredentials(false))
            {
                return;
            }
            
            if (!this.isLoading)
            {
                // The names are copied at start so the running segment keeps them even if the
                // combos change.
                this.timingSegmentProject = project;
                this.timingSegmentService = service;
            }

            this.isTiming = true;
            this.timingStart = time;
            // Only new sessions write a file; a restored session reuses the one CheckTemporaryFile
            // found.
            if (createTempFile)
            {
                this.CreateTemporaryFile();
            }

            this.toggleTimingCommand.Checked = true;
            // Due time 0 draws the first value at once, then every 1000 ms; the callback runs on a
            // thread-pool thread.
            this.uiTimer.Change(0, 1000);
            // Empty names are logged as "-".
            WriteToOutputPane(string.Format("Tracking started at {0}\n\tProject: {1}\n\tService: {2}",
                              time.ToString("HH:mm:ss"),
                              string.IsNullOrEmpty(this.timingSegmentProject) ? "-" : this.timingSegmentProject,
                              string.IsNullOrEmpty(this.timingSegmentService) ? "-" : this.timingSegmentService));
        }
        
        private void CreateTemporaryFile()
        {
            Trace.Assert(
                condition: this.timingStart != null,
                message: "Attempt to create a temporary file while timing is not active.");

            // Tries up to 20 random names until one does not exist; after 20 taken names the last
            // one is used anyway and WriteAllText overwrites it.
            var retries = 0;
            
            string fileName;
            do
            {
                fileName = Path.Combine(this.tempDirectory, Path.GetRandomFileName());
                ++retries;
            } while (retries < 20 && File.Exists(fileName));
            this.tempFileName = fileName;

            // Writes start, project and service separated by '|', the format CheckTemporaryFile
            // splits.
            File.WriteAllText(
                fileName,
                $"{this.timingStart.Value.ToBinary().ToString(CultureInfo.InvariantCulture)}|{this.timingSegmentProject}|{this.timingSegmentService}");
        }

        private void DeleteTemporaryFile()
        {
            // File.Exists returns false for an empty path, so with no session file nothing is
            // deleted.
            if (File.Exists(this.tempFileName))
            {
                File.Delete(this.tempFileName);
            }
        }

        /// <summary>
        /// Returns the display and segment fields to idle; isTiming is not touched here, as
        /// StopTiming clears it itself.
        /// </summary>
        private void ResetTiming()
        {
            this.toggleTimingCommand.Text = "00:00:00";
            this.timingStart = null;
            this.timingSegmentProject = string.Empty;
            this.timingSegmentService = string.Empty;
        }

        

        /// <summary>
        /// Reverse lookup from a display name to its numeric key in the api maps; returns null for
        /// an empty or unknown name, and the first match in enumeration order if a name appears
        /// twice.
        /// </summary>
        private uint? GetObjectId(string objectName, ObjectType type)
        {
            switch (type)
            {
                case ObjectType.Project:
                    if (string.IsNullOrEmpty(objectName))
                    {
                        return null;
                    }
                    if (this.api.Projects.Values.Contains(objectName))
                    {
                        var project = this.api.Projects.First(p => p.Value == objectName);
                        return project.Key;
                    }
                    return null;

                case ObjectType.Service:
                    if (string.IsNullOrEmpty(objectName))
                    {
                        return null;
                    }
                    if (this.api.Services.Values.Contains(objectName))
                    {
                        var service = this.api.Services.First(p => p.Value == objectName);
                        return service.Key;
                    }
                    return null;

                case ObjectType.Customer:
                    if (string.IsNullOrEmpty(objectName))
                    {
                        return null;
                    }
                    if (this.api.Customers.Values.Contains(objectName))
                    {
                        var customer = this.api.Customers.First(p => p.Value == objectName);
                        return customer.Key;
                    }
                    return null;
            }

            // Reached only for an ObjectType value the switch does not handle.
            Trace.Assert(false, "Unknown object type");
            return null;
        }

        /// <summary>
        /// Returns true when the api is already logged in, otherwise logs in with the options page
        /// credentials; silent suppresses the message boxes for empty credentials only, not for API
        /// exceptions.
        /// </summary>
        private async Task<bool> VerifyCredentials(bool silent)
        {
            var options = (OptionsPage)this.GetDialogPage(typeof(OptionsPage));
            if (string.IsNullOrEmpty(options.Username))
            {
                if (!silent)
                {
                    MessageBox.Show("Telvivan username is empty. You must specify your Telvivan login details in order to use this addin.\nYou can specify your login details in VS options.", "Telvivan credentials", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return false;
            }
            if (string.IsNullOrEmpty(options.Password))
            {
                if (!silent)
                {
                    MessageBox.Show("Telvivan password is empty. You must specify your Telvivan login details in order to use this addin.\nYou can specify your login details in VS options.", "Telvivan credentials", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return false;
            }

            // Runs the folder setup and saved-session check once, before the first login attempt.
            if (this.isFirstLogin)
            {
                this.isFirstLogin = false;
                this.InitializeBeforeLogin();
            }

            // An existing session skips the network call and the mutex.
            if (this.api.IsLoggedIn)
            {
                return true;
            }

            bool success;
            try
            {
                // isLoading is set only after the mutex is acquired and is cleared in finally, so
                // any exit path from LogOn turns it back off.
                this.mutex.WaitOne();
                this.isLoading = true;
                success = await this.api.LogOn(options.Username, options.Password);
                
                if (success)
                {
                    // A successful login enables every command that Initialize disabled; a failed
                    // login leaves them disabled.
                    this.serviceCombo.Enabled = this.projectCombo.Enabled = this.reportsCommand.Enabled = true;
                    this.projectComboListCommand.Enabled = true;
                    this.serviceComboListCommand.Enabled = true;
                    this.refreshCommand.Enabled = true;
                    this.toggleTimingCommand.Enabled = true;
                    WriteToOutputPane("Login successful, projects and services loaded");
                }
                else
                {
                    WriteToOutputPane("Login failed. Verify that your username and password are correct and try again");
                }
            }
            catch (Exception exception)
            {
                success = false;
                WriteToOutputPane(ExceptionToMessage(exception));
                MessageBox.Show("An exception has occured in the TelviVan API. Details have been logged to the TelviVan output pane. If this problem persists, contact the extension manufacturer.", "TelviVan Time Tracker", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            finally
            {
                this.isLoading = false;
                this.mutex.ReleaseMutex();
            }
            return success;
        }

        /// <summary>
        /// Makes sure the session folder exists, then shows the restore command if a saved session
        /// is found; CheckTemporaryFile also deletes older session files here.
        /// </summary>
        private void InitializeBeforeLogin()
        {
            if (!Directory.Exists(this.tempDirectory))
            {
                Directory.CreateDirectory(this.tempDirectory);
            }

            var sessionInfo = this.CheckTemporaryFile();
            if (sessionInfo == null)
            {
                return;
            }

            // Only made visible here; the command remains visible after the session is restored or
            // declined.
            this.restoreCommand.Visible = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread once a second while timing and writes the elapsed time into
        /// the toggle button text.
        /// </summary>
        private void UiTimerCallback(object state)
        {
            if (this.toggleTimingCommand == null)
            {
                return;
            }
            // Read once, as ResetTiming can clear it on the UI thread meanwhile.
            var start = this.timingStart;
            // Null after ResetTiming, so a late tick after stopping changes nothing.
            if (start == null)
            {
                return;
            }
            var difference = DateTime.Now.Subtract(start.Value);
            // Start 10:00:00 and now 10:01:05 shows 00:01:05; the hh part drops whole days, so 25
            // hours shows as 01:00:00.
            this.toggleTimingCommand.Text = difference.ToString("hh\\:mm\\:ss");
        }

        /// <summary>
        /// Handles the two combo calls from the shell: with an OutValue it reports the current
        /// service text, with an InValue it stores a new choice, offering to create a name the api
        /// does not know.
        /// </summary>
        private async void ServiceComboSelectionCallback(object sender, EventArgs e)
        {
            if (this.isLoading)
            {
                return;
            }
            var eventArgs = e as OleMenuCmdEventArgs;
            if (eventArgs == null)
            {
                return;
            }
            var inValue = eventArgs.InValue as string;
            var outValue = eventArgs.OutValue;

            // The shell sends either a query (OutValue) or a new choice (InValue), not both.
            Trace.Assert(outValue == IntPtr.Zero || inValue == null, "Both outValue and newChoice are non-null.");
            if (outValue != IntPtr.Zero)
            {
                // Output : Populate the list, and set the selected project object.
                Marshal.GetNativeVariantForObject(
                    this.selectedService,
                    outValue);
            }
            else if (inValue != null)
            {
                // Input : verify selection and set the selected project object.
                if (!this.api.Services.Values.Contains(inValue) && !string.IsNullOrEmpty(inValue))
                {
                    this.selectedService = inValue;
                    var proceed = MessageBox.Show($"The service '{inValue}' was not found in your Telvivan account. Do you wish to create it now?", "Telvivan Time Tracker", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (proceed != MessageBoxResult.Yes)
                    {
                        // Declined, so the unknown name is not used for timing.
                        this.selectedService = string.Empty;
                        return;
                    }
                    // After creation the name stays selected; CreateNewService clears it only when
                    // creation fails.
                    await this.CreateNewService(inValue);
                    return;
                }
                // A known name or the empty entry is stored directly; the empty entry clears the
                // choice.
                this.selectedService = inValue;
            }
            else
            {
                Trace.Assert(false, "Invalid execution path in ServiceComboSelectionCallback.");
            }
        }

        /// <summary>
        /// Fills the drop-down list; while loading it shows a single "Loading..." entry, and it
        /// returns without a list when credentials are missing.
        /// </summary>
        private async void ServiceComboListCallback(object sender, EventArgs e)
        {
            var eventArgs = e as OleMenuCmdEventArgs;
            if (eventArgs == null)
            {
                return;
            }
            var outValue = eventArgs.OutValue;

            if (this.isLoading)
            {
                Marshal.GetNativeVariantForObject(new[] { "Loading..." }, outValue);
                return;
            }

            // This may perform the login, so opening the list can be what first loads the
            // services.
            if (!await this.VerifyCredentials(false))
            {
                return;
            }
            // Union puts the empty entry first and removes duplicates: services "Dev" and "Test"
            // give "", "Dev", "Test".
            Marshal.GetNativeVariantForObject(
                this.emptyStringList.Union(this.api.Services.Select(p => p.Value)).ToArray(), outValue);
        }

        /// <summary>
        /// Same protocol as the service combo, applied to projects; creating a project additionally
        /// asks for a customer in CreateNewProject.
        /// </summary>
        private async void ProjectComboSelectionCallback(object sender, EventArgs e)
        {
            if (this.isLoading)
            {
                return;
            }
            var eventArgs = e as OleMenuCmdEventArgs;
            if (eventArgs == null)
            {
                return;
            }
            var inValue = eventArgs.InValue as string;
            var outValue = eventArgs.OutValue;

            Trace.Assert(outValue == IntPtr.Zero || inValue == null, "Both outValue and newChoice are non-null.");
            if (outValue != IntPtr.Zero)
            {
                // Output : Populate the list, and set the selected project object.
                Marshal.GetNativeVariantForObject(
                    this.selectedProject,
                    outValue);
            }
            else if (inValue != null)
            {
                // Input : verify selection and set the selected project object.
                if (!this.api.Projects.Values.Contains(inValue) && !string.IsNullOrEmpty(inValue))
                {
                    this.selectedProject = inValue;
                    var proceed = MessageBox.Show($"The project '{inValue}' was not found in your Telvivan account. Do you wish to create it now?", "Telvivan Time Tracker", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (proceed != MessageBoxResult.Yes)
                    {
                        // Declined, so the unknown name is not used for timing.
                        this.selectedProject = string.Empty;
                        return;
                    }
                    await this.CreateNewProject(inValue);
                    return;
                }
                // A known name or the empty entry is stored directly; the empty entry clears the
                // choice.
                this.selectedProject = inValue;
            }
            else
            {
                Trace.Assert(false, "Invalid execution path in ProjectComboSelectionCallback.");
            }
        }

        /// <summary>
        /// Same list protocol as ServiceComboListCallback, listing project names after the empty
        /// entry.
        /// </summary>
        private async void ProjectComboListCallback(object sender, EventArgs e)
        {
            var eventArgs = e as OleMenuCmdEventArgs;
            if (eventArgs == null)
            {
                return;
            }
            var outValue = eventArgs.OutValue;

            if (this.isLoading)
            {
                Marshal.GetNativeVariantForObject(new[] { "Loading..." }, outValue);
                return;
            }

            if (!await this.VerifyCredentials(false))
            {
                return;
            }
            // For example projects "Alpha" and "Beta" give the list "", "Alpha", "Beta".
            Marshal.GetNativeVariantForObject(
                this.emptyStringList.Union(this.api.Projects.Select(p => p.Value)).ToArray(), outValue);
        }

        /// <summary>
        /// Ignored while a login is in progress; otherwise it may log in first and then reloads the
        /// api's projects and services.
        /// </summary>
        private async void RefreshCallback(object sender, EventArgs e)
        {
            if (this.isLoading)
            {
                return;
            }

            // Verify login state.
            if (!await this.VerifyCredentials(false))
            {
                return;
            }
            WriteToOutputPane("Refreshing project and service data...");
            try
            {
                await this.api.Refresh();
                WriteToOutputPane("Refresh successful");
            }
            catch (Exception exception)
            {
                WriteToOutputPane(ExceptionToMessage(exception));
                MessageBox.Show("An exception has occured in the TelviVan API. Details have been logged to the TelviVan output pane. If this problem persists, contact the extension manufacturer.", "TelviVan Time Tracker", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Shows the new-project dialog for the typed name; cancelling clears the selected project,
        /// and confirming creates the project under the customer chosen in the dialog.
        /// </summary>
        private async Task CreateNewProject(string projectName)
        {
            var newProjectWindow = new NewProjectWindow();
            var dataContext = (NewProjectViewModel)newProjectWindow.DataContext;
            dataContext.Initialize(this.api, projectName);
            var result = newProjectWindow.ShowDialog();

            if (result != true)
            {
                this.selectedProject = string.Empty;
                return;
            }
            
            WriteToOutputPane("Creating a new project: " + projectName);

            try
            {
                // The customer is chosen by name in the dialog and mapped back to its id here.
                var customerId = this.GetObjectId(dataContext.SelectedCustomer, ObjectType.Customer);
                if (customerId == null)
                {
                    // No project is created when the customer name does not map to an id.
                    WriteToOutputPane($"The customer '{dataContext.SelectedCustomer}' was not found in your Telvivan account");
                    return;
                }
                // The second argument is passed as null; only the customer id and name come from
                // this package.
                var success = await this.api.CreateProject(customerId.Value, null, projectName);
                if (success)
                {
                    WriteToOutputPane("Project creation successful");
                }
                else
                {
                    this.selectedProject = string.Empty;
                    WriteToOutputPane("Project creation failed");
                }
            }
            catch (Exception exception)
            {
                WriteToOutputPane(ExceptionToMessage(exception));
                MessageBox.Show("An exception has occured in the TelviVan API. Details have been logged to the TelviVan output pane. If this problem persists, contact the extension manufacturer.", "TelviVan Time Tracker", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Creates the service with no dialog; on failure the selected service is cleared, while an
        /// exception only logs and warns.
        /// </summary>
        private async Task CreateNewService(string serviceName)
        {
            WriteToOutputPane("Creating a new service: " + serviceName);
            try
            {
                var success = await this.api.CreateService(null, serviceName);
                if (success)
                {
                    WriteToOutputPane("Service creation successful");
                }
                else
                {
                    this.selectedService = string.Empty;
                    WriteToOutputPane("Service creation failed");
                }
            }
            catch (Exception exception)
            {
                WriteToOutputPane(ExceptionToMessage(exception));
                MessageBox.Show("An exception has occured in the TelviVan API. Details have been logged to the TelviVan output pane. If this problem persists, contact the extension manufacturer.", "TelviVan Time Tracker", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Shown modeless with Show, so the IDE stays usable while the records browser is open; its
        /// view model gets the shared api object.
        /// </summary>
        private void ReportsCallback(object sender, EventArgs e)
        {
            var timeRecordsWindow = new Windows.TimeRecordsBrowser();
            var dataContext = (TimeRecordsBrowserViewModel)timeRecordsWindow.DataContext;
            dataContext.Initialize(this.api);
            timeRecordsWindow.Show();
        }

        #endregion
    }
}
