/*
 * Reads two line-based settings files into private fields that are exposed through read-only
 * properties, and reports each outcome through events instead of throwing. A caller may first set
 * ConnectionFileName or ActivationFileName, whose defaults are relative paths resolved against the
 * working directory. It then calls LoadSettingsFromIni and LoadActivationSettings. Each loader
 * raises a load-complete event after reading every line, a not-found event when the file is
 * missing, or an error event when anything throws. Properties keep their field defaults until a
 * loader overwrites them, and later matching lines overwrite earlier ones.
 */
using System;
using System.Linq;
using System.IO;

namespace Tallarix
{
    /// <summary>
    /// Event data for every event here; despite its name, Exception holds a plain message string,
    /// not an exception object.
    /// </summary>
    public class ConnectionEventArgs : EventArgs
    {
        public string Exception { get; internal set; }
        public ConnectionEventArgs(string exception)
        {
            this.Exception = exception;
        }
    }

    /// <summary>
    /// Single handler signature shared by all eight events, including the load-complete
    /// notifications.
    /// </summary>
    public delegate void ErrorEventHandler(object sender, ConnectionEventArgs e);

    public class BreezeInConnection
    {

        #region Events
        public event ErrorEventHandler ConnectionINIError;
        public event ErrorEventHandler ConnectionINICantReadError;
        public event ErrorEventHandler ConnectionINILoadComplete;
        public event ErrorEventHandler ConnectionINIPassThruError;
        public event ErrorEventHandler ActivationDATError;
        public event ErrorEventHandler ActivationDATCantReadError;
        public event ErrorEventHandler ActivationDATLoadComplete;
        public event ErrorEventHandler ActivationDATPassThruError;        
        #region OnErrors

        /// <summary>
        /// Each On* method builds its message and invokes the event only when at least one handler
        /// is attached; with no subscribers the notice is silently dropped.
        /// </summary>
        protected virtual void OnConnectionINIFileError()
        {
            ConnectionEventArgs e = new ConnectionEventArgs("No INI File found");
            if (ConnectionINIError != null)
                ConnectionINIError(this, e);
        }

        /// <summary>
        /// LoadSettingsFromIni passes the full exception ToString text here, so the message
        /// includes the stack trace.
        /// </summary>
        protected virtual void OnConnectionINIFileAccessError(string details)
        {
            ConnectionEventArgs e = new ConnectionEventArgs("Can't open INI file: " + details);

            if (ConnectionINICantReadError != null)
                ConnectionINICantReadError(this, e);
        }

        protected virtual void OnConnectionINIFileLoadComplete()
        {
            ConnectionEventArgs e = new ConnectionEventArgs("File Loaded");
            if (ConnectionINILoadComplete != null)
                ConnectionINILoadComplete(this, e);
        }

        /// <summary>
        /// Forwards the given message unchanged; LoadActivationSettings raises this event, with
        /// only Exception.Message, when it fails.
        /// </summary>
        protected virtual void OnConnectionINIPassThru(string exp)
        {
            ConnectionEventArgs e = new ConnectionEventArgs(exp);
            if (ConnectionINIPassThruError != null)
                ConnectionINIPassThruError(this, e);
        }


        protected virtual void OnActivationDATFileError()
        {
            ConnectionEventArgs e = new ConnectionEventArgs("No actstt.dat File found");
            if (ActivationDATError != null)
                ActivationDATError(this, e);
        }

        protected virtual void OnActivationDATFileAccessError()
        {
            ConnectionEventArgs e = new ConnectionEventArgs("Can't open actstt.dat file");

            if (ActivationDATCantReadError != null)
                ActivationDATCantReadError(this, e);
        }

        protected virtual void OnActivationDATFileLoadComplete()
        {
            ConnectionEventArgs e = new ConnectionEventArgs("File Loaded");
            if (ActivationDATLoadComplete != null)
                ActivationDATLoadComplete(this, e);
        }

        protected virtual void OnActivationDATPassThru(string exp)
        {
            ConnectionEventArgs e = new ConnectionEventArgs(exp);
            if (ActivationDATPassThruError != null)
                ActivationDATPassThruError(this, e);
        }

        
        #endregion

        #endregion


        #region Properties

        /// <summary>
        /// Write-only; it must be set before LoadSettingsFromIni runs to have any effect, since the
        /// path is read only there.
        /// </summary>
        public string ConnectionFileName { set { _connectionFile = value; } }
        /// <summary>
        /// Write-only; it is read only by LoadActivationSettings, so it must be set before that
        /// call.
        /// </summary>
        public string ActivationFileName { set { _activationFile = value; } }
        public string Server { get { return _server; } }
        public string Database { get { return _database; } }
        public string Instance { get { return _instance; } }
        public string Mode { get { return _mode; } }
        public string ButtonImagePath { get { return _buttonImagePath; } }
        public string ButtonSoundsPath { get { return _buttonSoundPath; } }
        public string ActivationURL { get { return _activationUrL; } }
        public string ActivationServer { get { return _activationServer; } }
        public string ActivationPort { get { return _activationPort; } }
        /// <summary>
        /// Returns 100000 unless a checkinterval line in the activation file replaces it.
        /// </summary>
        public int ActivationCheckInterval { get { return _activationCheckInterval; } }
        public int ActivationNoLicenseCheckInterval { get { return _noLicenseCheckInterval; } }
        public string FeedbackURL {get{return   _feedbackURL ;} }
      #endregion
        
        #region Attributes
        string _server = "";
        string _database = "";
        /// <summary>
        /// Replaced by an instance line or by a sql_server value that contains a backslash.
        /// </summary>
        string _instance = "BreezeIn";
        string _mode = "";
        string _connectionFile = "connection.ini";
        string _activationUrL = "";
        /// <summary>
        /// The port is kept as text, so it is never validated as a number.
        /// </summary>
        string _activationPort = "80";
        string _activationServer = "";
        int _activationCheckInterval = 100000;
        int _noLicenseCheckInterval = 100001;
        string _activationFile = "actstt.dat";
        string _buttonImagePath = "";
        string _buttonSoundPath = "";
        string _feedbackURL = "";
        #endregion

        #region Methods

        #region Loaders and Constructor

        /// <summary>
        /// Each line is split on every '=' and only the first two pieces are used, so "a=b=c"
        /// yields the value "b". Keys are lower-cased but not trimmed: "Server=X" matches, while
        /// "server = X" produces the key "server " and is ignored. Values keep any surrounding
        /// spaces.
        /// </summary>
        public void LoadSettingsFromIni()
        {
            try
            {
                
                if (File.Exists(_connectionFile))
                {
                    String[] lines = File.ReadAllLines(_connectionFile);
                    foreach (string s in lines)
                    {
                       
                        string[] components = s.Split('=');
                        // Lines with no '=' (blank lines, section headers, comments) are skipped.
                        if (components.Count() > 1)
                        {
                            switch (components[0].ToLower())
                            {
                                // server and sql_host_server write the same field, so whichever
                                // appears last in the file wins.
                                case "server":
                                    _server = components[1];
                                    break;
                                case "sql_host_server":
                                    _server = components[1];
                                    break;
                                case "database":
                                    _database = components[1];
                                    break;
                                case "instance":
                                    _instance = components[1];
                                    break;
                                case "mode":
                                    _mode = components[1];
                                    break;
                                case "sql_server":
                                    // For example, "sql_server=HOST\INST" sets server to "HOST"
                                    // and instance to "INST". With "(local)\INST" the server keeps
                                    // its earlier or default value and only the instance changes.
                                    // "sql_server=HOST" alone sets only the server.
                                    string _sqlServer = components[1];
                                    if (_sqlServer.Split('\\').Count() > 0)
                                    {
                                        // The "(local)" comparison is case-insensitive, so
                                        // "(LOCAL)\INST" also leaves the server unchanged.
                                        if (_sqlServer.Split('\\')[0].ToLower() != "(local)")
                                        {
                                            _server = _sqlServer.Split('\\')[0];
                                        }
                                        if (_sqlServer.Split('\\').Count() > 1) _instance = _sqlServer.Split('\\')[1];
                                    }
                                    break;

                                case "sql_database":
                                    _database = components[1];
                                    break;
                                case "button_images":
                                     _buttonImagePath = components[1];
                                break;
                                case "button_sounds":
                                    _buttonSoundPath = components[1];
                                    break;
                                default:
                                    break;

                            }
                        }
                    }
                    // Raised even when no line matched a known key.
                    OnConnectionINIFileLoadComplete();
                }
                else
                {
                    // A missing file leaves every field at its default or its earlier value.
                    OnConnectionINIFileError();
                }
            }
            catch (Exception e)
            {
              // Fields set by lines read before the failure keep their new values.
              OnConnectionINIFileAccessError(e.ToString());
            }
        }

        /// <summary>
        /// Each line is split on ':' and only the text between the first and second colon becomes
        /// the value. Keys are lower-cased but not trimmed, and unknown keys are ignored.
        /// </summary>
        public void LoadActivationSettings()
        {
            try
            {
                
                if (File.Exists(_activationFile))
                {
                    String[] lines = File.ReadAllLines(_activationFile);
                    foreach (string s in lines)
                    {
                        
                        string[] components = s.Split(':');
                        if (components.Count() > 1)
                        {
                            switch (components[0].ToLower())
                            {
                                case "activationurl":
                                    _activationUrL = components[1];
                                break;
                                case "activationport":
                                    _activationPort = components[1];
                                break;
                                case "activationhost":
                                    _activationServer = "http://" + components[1];
                                break;
                                case "checkinterval":
                                    // Convert.ToInt32 throws on non-numeric text such as "10s".
                                    // The catch below then ends the loop, leaving the remaining
                                    // lines unread and this interval unchanged.
                                    _activationCheckInterval = Convert.ToInt32(components[1].ToString().Trim());
                                break;
                                case "nolicensecheckinterval":
                                    _noLicenseCheckInterval = Convert.ToInt32(components[1].ToString().Trim());
                                break;
                                case "feedbackurl":
                                    _feedbackURL = "http://" + components[1];
                                break;
                                default:
                                    break;

                            }
                        }
                    }
                    // Raised even when no line matched a known key.
                    OnActivationDATFileLoadComplete();
                }
                else
                {
                    // With no file, the activation properties keep their defaults or their earlier
                    // values.
                    OnActivationDATFileError();
                }
            }
            catch (Exception e)
            {
                // Any failure here is reported through ConnectionINIPassThruError, not an
                // activation event, carrying only the exception message.
                OnConnectionINIPassThru(e.Message);
            }
        }
        #endregion
        #endregion
    }
}
