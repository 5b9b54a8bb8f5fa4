/*
 * Sets up and drives the add-in inside Excel. The constructor finds the install folder, configures
 * logging and error hooks, runs the .xlam workbook's init macro with this object, and binds
 * keyboard shortcuts to that workbook's macros. Shortcut macros and ribbon callbacks all go
 * through ExecuteCommand, which opens the explorer, the dialogs or help, and passes any exception
 * to ErrorHandler. Before an explorer opens, the first Explore of a session may check a web file
 * for a newer version. Unactivated users also pass through the nested NagChecker, whose counters
 * live as long as the Manager.
 */
namespace CaldaRen.Code
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using CaldaRen.Code.WindowsAPI;
    using Aga.Controls.Tree;
    using log4net;
    using log4net.Config;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.Win32;
    using Application = Microsoft.Office.Interop.Excel.Application;

    /// <summary>
    /// The main manager class.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public partial class Manager
    {
        #region Properties

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The Excel instance handed in by the host; every Excel call below, including OnKey, Run
        /// and Intersect, goes through it.
        /// </summary>
        private Application _app;

        /// <summary>
        /// Gets the Excel application.
        /// </summary>
        internal Application ExcelApplication
        {
            get { return this._app; }
        }

        private FunctionDictionary _functionDic;

        internal FunctionDictionary FunctionDictionary
        {
            get { return this._functionDic; }
        }
        /// <summary>
        /// Null until Excel calls RibbonOnLoad, so readers of Ribbon must allow for null before the
        /// ribbon has loaded.
        /// </summary>
        private IRibbonUI _ribbon;

        internal IRibbonUI Ribbon
        {
            get { return this._ribbon; }
        }

        private History _history;

        internal History History
        {
            get { return this._history; }
        }

        private NagChecker _nagChecker;

        /// <summary>
        /// Read by IsRangeAlreadySelected; the list is exposed directly, so its contents are
        /// whatever callers put in it.
        /// </summary>
        private List<Explorer> _visibleExplorers = new List<Explorer>();

        internal List<Explorer> VisibleExplorers
        {
            get { return this._visibleExplorers; }
        }

        /// <summary>
        /// The keys currently bound to the Explore and Go Back macros. They stay empty until
        /// SetupExcelShortcuts first binds them, and they let it skip keys that have not changed.
        /// </summary>
        private string _shortcutExplore = string.Empty;
        private string _shortcutGoBack = string.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="Manager"/> class.
        /// </summary>
        internal Manager(Application app)
        {
            // The steps run in a fixed order: logging, error hooks and the install path come first
            // so later failures can be logged. If any step throws, the catch hands the exception
            // to ErrorHandler, and every field after that step stays null.
            try
            {
                this._app = app;

                string installationPath = GetInstallationPath();

                InitLogger(installationPath);

                ErrorHandler.RegisterToExceptionEvents(); // Set up exception hooking first.

                GL.InitGlobals(installationPath);

                OpenAddin();

                this._functionDic = new FunctionDictionary();

                this._history = new History(this);

                this._nagChecker = new NagChecker(this);

                Activation.CheckActivation(this);

                // Application.Run takes a macro name plus 30 optional arguments; this object fills
                // the first, so the workbook macro gets a reference it can call Explore and GoBack
                // on. Missing.Value fills the rest.
                this._app.Run(GL.AddinName + "!" + GL.VBAInit, this, Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value);

                SetupExcelShortcuts();

                // Load a form, voodoo magic, preventing explorer from freezing (first time) and Excel from
                // taking 5secs to press Alt after application start
                var emptyForm = new EmptyForm();
                emptyForm.Show();
                emptyForm.Close();
            }
            catch (Exception e)
            {
                ErrorHandler.Handle(e);
            }
        }

        #endregion

        #region Initialization

        internal void Shutdown()
        {
        }

        private void InitLogger(string installationPath)
        {
            // The config file is named after the assembly plus ".log4net" and read from the
            // install folder. If it is absent, no configuration is loaded here, but the version
            // lines below are still passed to log.Info.
            string configFileName = Assembly.GetExecutingAssembly().GetName().Name + ".log4net";
            string configFilePath = Path.Combine(installationPath, configFileName);
            var configFileInfo = new FileInfo(configFilePath);
            if (configFileInfo.Exists)
            {
                XmlConfigurator.Configure(configFileInfo);
            }
            log.Info("\n\n\n Logging initialised");
            log.Info("Program version: Lormevia Explorer " + GL.ApplicationVersion);
            log.Info("OS version: " + Environment.OSVersion);
            log.Info("Excel version: " + this._app.Version + " build " + this._app.Build);
            WinAPI.BinaryType binType;
            // Asks Windows for the executable type of EXCEL.EXE in Excel's own folder, so the log
            // shows whether a 32- or 64-bit Excel is hosting the add-in.
            WinAPI.GetBinaryType(Path.Combine(this._app.Path, "EXCEL.EXE"), out binType);
            log.Info("Excel binary type: " + binType);
        }

        /// <summary>
        /// Retrieves the installation path of Lormevia Explorer.
        /// </summary>
        /// <returns>The installation path.</returns>
        private string GetInstallationPath()
        {
            // CodeBase is a file URI, so its path is escaped. Unescaping turns sequences such as
            // %20 back into spaces before the file name is stripped, leaving the folder that holds
            // the assembly.
            var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }

        internal bool SetupExcelShortcuts()
        {
            try
            {
                // The new key is bound before the old one is released, and failure to release the
                // old key is ignored. The cached value only changes after the new binding
                // succeeds, so a later call retries a key that failed to bind.
                if (this._shortcutExplore != Settings.ShortcutExplore)
                {
                    log.InfoFormat("Setting up shortcut key to Explore: key: {0} macro: {1}", Settings.ShortcutExplore,
                        GL.AddinName + "!" + GL.VBAExplore);
                    this._app.OnKey(Settings.ShortcutExplore, GL.AddinName + "!" + GL.VBAExplore);
                    // An empty cached value means nothing was bound yet, as on the first call from
                    // the constructor, so there is nothing to release.
                    if (this._shortcutExplore != string.Empty)
                    {
                        try
                        {
                            // Passing an empty procedure to OnKey stops the old key from running
                            // the macro.
                            this._app.OnKey(_shortcutExplore, string.Empty);
                        }
                        catch
                        {
                        }
                    }
                    this._shortcutExplore = Settings.ShortcutExplore;
                }
                // Handled the same way as the Explore key. If this binding throws, the Explore key
                // has already been switched, and only Go Back keeps its old key.
                if (this._shortcutGoBack != Settings.ShortcutGoBack)
                {
                    log.InfoFormat("Setting up shortcut key to Go Back: key: {0} macro: {1}", Settings.ShortcutGoBack,
                        GL.AddinName + "!" + GL.VBAGoBack);
                    this._app.OnKey(Settings.ShortcutGoBack, GL.AddinName + "!" + GL.VBAGoBack);
                    // The old key is kept when Explore has just taken it, as when the two are swapped.
                    if (this._shortcutGoBack != string.Empty && this._shortcutGoBack != this._shortcutExplore)
                    {
                        try
                        {
                            this._app.OnKey(_shortcutGoBack, string.Empty);
                        }
                        catch
                        {
                        }
                    }
                    this._shortcutGoBack = Settings.ShortcutGoBack;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while binding a new key lands here. The user is told, and false
                // tells the caller that at least one shortcut may still be on its old key.
                const string message = "Unable to set up shortcut keys for Lormevia Explorer";
                log.Error(message, ex);
                MessageBox.Show(message, GL.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return false;
        }

        #endregion

        #region Manager methods

        /// <summary>
        /// Public so that COM callers, such as the workbook macros bound to the shortcuts, can
        /// reach it; both methods just route into ExecuteCommand.
        /// </summary>
        public void Explore()
        {
            this.ExecuteCommand(Command.Explore);
        }

        public void GoBack()
        {
            this.ExecuteCommand(Command.GoBack);
        }

        #endregion

        #region Callbacks

        public void RibbonOnLoad(IRibbonUI ribbon)
        {
            // Kept so other code can reach the ribbon through the Ribbon property once Excel has
            // loaded it.
            this._ribbon = ribbon;
        }

        public void RibbonCommand(IRibbonControl control)
        {
            // The ribbon control's Id is turned into a Command by GL.CommandFromString, so every
            // ribbon button shares the same command path as the shortcuts.
            this.ExecuteCommand(GL.CommandFromString(control.Id));
        }

        public bool RibbonGetButtonVisible(IRibbonControl control)
        {
            switch (control.Id)
            {
                case GL.CommandActivate:
                    // The activate button stays visible until activation succeeds; any Id not
                    // listed here is hidden.
                    return Activation.ActivationStatus != EActivationStatus.Activated;

                case GL.CommandExploreFormula:
                    return Settings.IconInRibbonGroup;

                default:
                    return false;
            }
        }

        #endregion

        #region Functional methods

        /// <summary>
        /// Every exception, including the MessageException texts thrown for user mistakes, ends in
        /// the single catch below, so callers never see an exception from this method.
        /// </summary>
        internal void ExecuteCommand(Command command, Explorer parentExplorer = null)
        {
            try
            {
                switch (command)
                {
                    case Command.Explore:
                    {
                        if (this._app.ActiveCell == null)
                        {
                            throw new MessageException("Nothing to explore. Select a cell first.");
                        }

                        string formula = null;
                        // Reading Formula can throw, for example on a protected sheet; the
                        // exception is swallowed so the null check below reports it as a readable
                        // message.
                        try
                        {
                            formula = this._app.ActiveCell.Formula;
                        }
                        catch
                        {
                        }

                        if (formula == null)
                        {
                            throw new MessageException("Cannot get the cell's formula. This may be due to sheet protection.");
                        }

                        // The update check runs at most once per Manager, on the first Explore
                        // that gets this far. If CheckUpdates throws, the flag stays false and the
                        // next Explore calls it again. By then the stored next-check date has
                        // moved into the future, so no second request is sent.
                        if (!this._updatesChecked)
                        {
                            this.CheckUpdates(false);
                            this._updatesChecked = true;
                        }

                        // Activated users always get an explorer; for others NagChecker.Check
                        // decides, and a false result skips opening one without any message.
                        if (Activation.ActivationStatus == EActivationStatus.Activated || this._nagChecker.Check())
                        {
                            var explorer = new Explorer(this, parentExplorer);
                            explorer.Show();
                        }

                        break;
                    }
                    case Command.Settings:
                    {
                        var settings = new Settings(this);
                        settings.ShowDialog();

                        break;
                    }
                    case Command.GoBack:
                    {
                        this._history.GoBack();

                        break;
                    }
                    case Command.About:
                    {
                        var about = new About(this);
                        about.ShowDialog();

                        break;
                    }
                    case Command.Activate:
                    {
                        var activate = new Activate(this);
                        activate.ShowDialog();

                        break;
                    }
                    case Command.Help:
                    {
                        // Opens the compiled help file from the install folder with the Windows
                        // HTML Help viewer.
                        System.Diagnostics.Process.Start("hh.exe", Path.Combine(GL.InstallationPath, GL.HelpName));

                        break;
                    }
                    default:
                        throw new UnexpectedException("Unsupported command: " + command);
                }
            }
            catch (Exception e)
            {
                ErrorHandler.Handle(e);
            }
        }

        internal Boolean IsRangeAlreadySelected(Microsoft.Office.Interop.Excel.Range range)
        {
            // The worksheet comparison comes before Intersect because Application.Intersect raises
            // an error for ranges on different sheets. A null range, or an explorer with no
            // selection, never counts as a match.
            return (from explorer in this.VisibleExplorers
                where explorer.SelectedRange != null && range != null && explorer.SelectedRange.Worksheet == range.Worksheet
                      && this._app.Intersect(explorer.SelectedRange, range) != null
                select explorer).Any();
        }

        /// <summary>
        /// Asks the user if he would like to update if an update is available.
        /// </summary>
        /// <param name="manualCheck">If true we want to check for updates right away regardless of the time which passed since the previous check.</param>
        internal void CheckUpdates(bool manualCheck)
        {
            using (RegistryKey key = GL.RegistryKeyApplication)
            {
                double oaDate = DateTime.Now.ToOADate();

                var logOption = false;

                if (manualCheck || oaDate > Convert.ToDouble((string)key.GetValue(GL.RegValueName.UpdateCheck, null), System.Globalization.CultureInfo.InvariantCulture))
                {
                    log.Info("Checking for updates");

                    string remoteVersion = "";
                    string errorMessage = "";

                    try
                    {
                        log.DebugFormat("Creating request {0}", "http://www.addin-vendor.example/aeversion2.txt");
                        WebRequest request = WebRequest.Create("http://www.addin-vendor.example/aeversion2.txt");

                        // Requests go through the system default proxy, using the logged-on user's
                        // network credentials.
                        WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        request.Proxy = WebRequest.DefaultWebProxy;

                        using (WebResponse response = request.GetResponse())
                        {
                            log.Debug("Getting response stream");
                            Stream stream = response.GetResponseStream();

                            log.Debug("Reading data");
                            remoteVersion = new StreamReader(stream).ReadToEnd();
                            log.DebugFormat("Remote version: {0}", remoteVersion);

                            stream.Close();
                            log.Debug("Stream closed");
                        }
                    }
                    catch (Exception exception)
                    {
                        errorMessage = "Error while retrieving version information from web server:\n" + exception.Message;
                        log.Error(errorMessage, exception);
                    }

                    // An empty body with no exception is turned into its own error message below.
                    // A failed request leaves the version empty and already carries the exception
                    // text.
                    if (remoteVersion != "")
                    {
                        if (GL.CompareVersions(remoteVersion, GL.ApplicationVersion) > 0)
                        {
                            string message = "A new version of Lormevia Explorer (" + remoteVersion + ") is available for download.\n\n"
                                             + "Would you like to visit the website to download it?";

                            if (MessageBox.Show(message, GL.ApplicationName, MessageBoxButtons.OKCancel,
                                MessageBoxIcon.Question) == DialogResult.OK)
                            {
                                logOption = true;
                                System.Diagnostics.Process.Start("http://www.addin-vendor.example/explorer/download");
                            }
                            else
                            {
                                oaDate += 3; // Further delay the ask by 3 days, since the user decided to not update.
                            }
                        }
                        else if (manualCheck)
                        {
                            MessageBox.Show("Your version of Lormevia Explorer is up to date.", GL.ApplicationName, MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                    }
                    else if (errorMessage.Length == 0)
                    {
                        errorMessage = "Empty result received from web server";
                        log.Warn(errorMessage);
                    }

                    // Worked example: if now is 45000.25, the next check is stored as "45002.25",
                    // or "45005.25" after a declined update. The invariant culture keeps the
                    // decimal point readable whatever the user's locale.
                    oaDate += 2; // Check again after 2 days (5 days in case the user rejects the update).
                    log.InfoFormat("Next check for update at {0}", oaDate);
                    key.SetValue(GL.RegValueName.UpdateCheck, Convert.ToString(oaDate, System.Globalization.CultureInfo.InvariantCulture));
                    key.Close();

                    // Errors are only shown on a manual check; an automatic check stays silent and
                    // only logs them.
                    if (errorMessage != "")
                    {
                        if (manualCheck)
                        {
                            MessageBox.Show(errorMessage, GL.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }

                    // After the user chose to open the download page during an automatic check,
                    // this exception goes out through ExecuteCommand's catch. That stops the
                    // Explore command, so no explorer opens.
                    if (logOption && !manualCheck)
                    {
                        throw new UserCancelException();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// False until the first Explore runs the automatic update check; never reset afterward.
        /// </summary>
        private bool _updatesChecked;

        #region Nag checker

        /// <summary>
        /// Decides whether an unactivated user gets an explorer. Only the first few Explore calls
        /// pass for free; after that a nag dialog appears with a rising chance, and the explorer
        /// only opens when the dialog ends with OK.
        /// </summary>
        private class NagChecker
        {
            private const int FreeCalls = 3;
            private const int MaxNags = 10;

            private const double ProbabilityStart = 0.1;
            private const double ProbabilityCap = 0.9;
            private const double ProbabilityStep = 0.2;

            /// <summary>
            /// Counts every Check call, while the field after it counts only the nag dialogs
            /// actually shown.
            /// </summary>
            private int _count;
            private int _countNags;
            private double _probability;
            private Manager _manager;

            private Random _random = new Random();
            /// <summary>
            /// Starts true so the random chance, rather than a forced nag, governs the first call
            /// after the free ones.
            /// </summary>
            private bool _lastResult = true;

            public NagChecker(Manager manager)
            {
                this._manager = manager;
            }

            public Boolean Check()
            {
                bool show = false;

                this._count++;

                // Calls 1 to 3 never nag. After that, a nag the user did not accept forces the
                // next call to nag as well. Otherwise the chance climbs on each call, whether or
                // not a nag was shown: about 0.1 on call 4, 0.3, 0.5, 0.7, then it holds at 0.9.
                if (this._count > FreeCalls)
                {
                    if (!this._lastResult)
                    {
                        show = true;
                    }
                    else
                    {
                        this._probability = this._probability == 0 ? ProbabilityStart : Math.Min(this._probability + ProbabilityStep, ProbabilityCap);
                        show = this._random.NextDouble() <= this._probability;
                    }
                }

                if (!show)
                {
                    return true;
                }

                // The pre-increment makes the second argument true from the eleventh nag shown
                // onward.
                var nag = new Nag(this._manager, ++this._countNags > MaxNags);

                nag.ShowDialog();

                // Any result other than OK both refuses this explorer and forces a nag on the next
                // call.
                this._lastResult = nag.DialogResult == DialogResult.OK;

                return this._lastResult;
            }
        }

        #endregion
    }
}
