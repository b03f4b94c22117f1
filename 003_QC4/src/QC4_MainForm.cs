/*
 * Runs a borderless, always-on-top floating panel that connects to the SQL Server database named
 * in an INI file, shows the buttons assigned to this computer and user, and pops up incoming
 * alerts and their responses. Start-up begins in the constructor: the INI load-complete handler
 * checks DNS and ping, then connects, and any failure arms a 15-second retry timer. Once
 * connected, the DBConnected handler registers location, user and client, then calls LoadSettings,
 * which rebuilds buttons, poll intervals and menu flags and rearms its own timer. Two further
 * timers poll for alerts and responses, and all of them share the static connection and the
 * _userID and _location strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Drawing.Imaging;
using System.Data.Sql;
using System.Net.NetworkInformation;
using SQL;
using Tallarix;

using licensing;
using QC4.Properties;

using _Timer = System.Windows.Forms.Timer;
using _Timers = System.Timers;

namespace QC4
{
    public partial class QC4_MainForm : Form
    {
        #region InitialisationDefinitions
        /// <summary>
        /// Static and created with the class. The constructor subscribes to its four events, and
        /// its Server, Instance and Database values feed the database connection made in the
        /// load-complete handler.
        /// </summary>
        private static BreezeInConnection _iniSettings = new BreezeInConnection();
        //client database connection object
        private static SQLUniversal _databaseConnection;
        
        //application specifics for reporting
        private string _applicationIdent = "QuickCall4";
		/// <summary>
		/// The version and build strings are written to qcRegisterComputer by the registration
		/// batch in the DBConnected handler.
		/// </summary>
		private string _appVersion = "4";
        private string _appBuildDate = "4th Dec 2020";

        /// <summary>
        /// This is a System.Timers timer with no SynchronizingObject, so its Elapsed handler runs
        /// on a pool thread, which is why that handler leaves through BeginInvoke. It is started
        /// only by the three INI error handlers, each of which also sets _forceClose.
        /// </summary>
        private _Timers.Timer _closedCheckTimer = new _Timers.Timer();
        /// <summary>
        /// The close-check handler exits the application only while this is true.
        /// </summary>
        private bool _forceClose = false;
        /// <summary>
        /// Gates LogToDatabase completely. It is read from QC_QCClientEnableVerboseLogging when the
        /// connection comes up and again on every LoadSettings pass.
        /// </summary>
        private bool _verboseLoggingMode = false;
        //capture the form original location        
        private Point _initialScreenLocation = new Point(0,0);
        /// <summary>
        /// Set when the saved location lies on no screen. Form Load then takes the form's own
        /// current location as the initial one.
        /// </summary>
        private bool _captureInitialLocation = false;
        //variable to enable window movement of the form 
        private bool _formMoveEnabled = false;
        //hold the x,y location of the form to offset cursor movement
        private int _formMoveXOffset = 0;
        /// <summary>
        /// Mouse position inside the grabbed control at mouse-down. Each MouseMove subtracts it
        /// from the new pointer position, so the point that was grabbed stays under the pointer.
        /// </summary>
        private int _formMoveYOffset = 0;
        //starting point flage
        private Point _formMoveStartingPoint = new Point(0,0);
        //notify icon context menu
        private ContextMenu _notifyContextMenu;
        //enable the debug mode menu item
        private bool AllowDebugMode = false;
        //enable menu items
        private bool AllowDoNotDisturb = true;
        /// <summary>
        /// These three flags decide which items PopulateContextMenu adds. LoadSettings overwrites
        /// all three from QC_AllowDoNotDisturb, QC_AllowClientClose and QC_AllowClientDebugMode, so
        /// the initial values hold only until the first settings pass.
        /// </summary>
        private bool AllowClose = true;
        //initialise do not distrub
        private bool _doNotDisturb = false;
        //debugging over-ride
        private bool _debugMode = false;
        /***********************************/
        //timer for attempting re-connection on database fail
        //used on start-up and when database is lost in operation
        _Timer _timerDatabaseConnectionRetry = new _Timer();
        /***********************************/
        //alert checker: timer to retrieve new alerts from database
        private _Timer _timerAlertCheck;
        //alert response checker: timer to retrieve alert response from database
        private _Timer _timerCheckForAlertReponses = new _Timer();
        //setting system: poll to load any setting changes from database
        _Timers.Timer _timerCheckForSettingChanges = new _Timers.Timer();
        #endregion        

        //flag indicating if buttons are displayed
        private bool _showButtons = false;

        //to store the chatter off size of the form
        private Size _formColapsedSize = new Size(45,45);
        //to store the full buttons displayed size of the form
        private Size _formExpandedSize = new Size(45,45);
        /// <summary>
        /// Live button controls, each with its ID, display order and settings object. In this form
        /// only AddButton appends to it. LoadSettings trims and re-sorts it, and LocateButtons
        /// reads it in order to lay out the grid.
        /// </summary>
        public List<ButtonControl> _buttonItems=new List<ButtonControl>();       

        //validation flag
        private bool _validLicense = false;

        //location description of computer
        private string _location = "";

        //current user ID
        private string _userID = "";

        /// <summary>
        /// True once verbose logging has been set up during the current enabled period.
        /// LoadSettings uses it to clear the database log and write the connect line once, and
        /// resets it whenever verbose logging is off, so a later re-enable repeats that set-up.
        /// </summary>
        private bool _initialised = false;

        //alert recievers
        List<ButtonReciever> _alertRecievers = new List<ButtonReciever>();

        //alert sound output
        private SoundOutput _alertSound = new SoundOutput();

        //flag to stop loop for saving settings invoking incorrect database mismatch with user id
        private bool _buttonChangeInterLock = false;
        ////////

        ///Constructor
        public QC4_MainForm()
        {
            // This must run first. It creates _timerAlertCheck and notifyIcon, which the steps
            // below configure.
            InitializeComponent();

            //Enable transparency
            AllowTransparency = true;

            //Initialise close-check timer
            _closedCheckTimer.Interval = 500;
            // The handler runs on a pool thread. It checks _forceClose and posts Application.Exit
            // to the UI thread.
            _closedCheckTimer.Elapsed += new _Timers.ElapsedEventHandler(_closedCheckTimer_Elapsed);

            //attach events on INI reader
            _iniSettings.ConnectionINILoadComplete += new Tallarix.ErrorEventHandler(_iniSettings_ConnectionINILoadComplete);
            // Each of the three error events logs, arms the close-check timer and sets
            // _forceClose, so any INI error ends the application about half a second later.
            _iniSettings.ConnectionINIError += new Tallarix.ErrorEventHandler(_iniSettings_ConnectionINIError);
            _iniSettings.ConnectionINICantReadError += new Tallarix.ErrorEventHandler(_iniSettings_ConnectionINICantReadError);
            // All four handlers are attached before the load call below, so whichever outcome it
            // raises during that call reaches its handler.
            _iniSettings.ConnectionINIPassThruError += new Tallarix.ErrorEventHandler(_iniSettings_ConnectionINIPassThruError);
            //load connection info
            _iniSettings.LoadSettingsFromIni();
            
            //capture initial form location
            _initialScreenLocation = this.Location;                        
            
            //setup timers
            _timerCheckForSettingChanges.Interval = 5000;
            // This is a System.Timers timer; the form as its SynchronizingObject runs LoadSettings
            // on the UI thread, beside the button adds and layout that LoadSettings queues there.
            _timerCheckForSettingChanges.SynchronizingObject = this;
            // Elapsed calls LoadSettings only while connected. LoadSettings stops this timer first
            // and starts it again last, and it may change Interval from
            // QC_ClientSettingsUpdateInterval. The timer is not started here: its first Start
            // comes at the end of the first LoadSettings pass.
            _timerCheckForSettingChanges.Elapsed += new _Timers.ElapsedEventHandler(_timerCheckForSettingChanges_Elapsed);

            // This 5-second value replaces the designer's 2000 ms and holds until LoadSettings
            // applies QC_AlertCheckInterval.
            _timerAlertCheck.Interval = 5000;
            _timerCheckForAlertReponses.Interval = 5000;
            // The tick calls InvokeCheckForAlertResponses, which stops this timer around the query
            // and starts it again afterwards.
            _timerCheckForAlertReponses.Tick += new EventHandler(_timerCheckForAlertReponses_Tick);

            // Both polling timers run from construction, but their handlers return without
            // querying until _databaseConnection exists and reports connected.
            _timerAlertCheck.Enabled = true;
            _timerCheckForAlertReponses.Enabled = true;

            // These are immediate first polls. Here the connection object is normally not built
            // yet, so both return at once; the real polling starts on later ticks.
            InvokeCheckForAlerts();
            InvokeCheckForAlertResponses();
            
            //set timer values for database connection function
            _timerDatabaseConnectionRetry.Interval = 15000;
            // 15 seconds between attempts. The tick handler stops this timer on entry, so each
            // failure path has to start it again for another retry to happen.
            _timerDatabaseConnectionRetry.Tick += new EventHandler(_timerDatabaseConnectionRetry_Tick);

        }

        /// <summary>
        /// Context menu for notify icon
        /// </summary>
        private void AddContextMenu()
        {
            // The database may already have connected and PopulateContextMenu built the menu.
            if(_notifyContextMenu == null)
            {
                // Only an empty menu is attached here. Its items are filled in by
                // PopulateContextMenu at the end of each LoadSettings pass.
                _notifyContextMenu = new ContextMenu();                                                           
                notifyIcon.ContextMenu = _notifyContextMenu;
            }
        }

        /// <summary>
        /// Populate the context menu
        /// </summary>
        private void PopulateContextMenu()
        {
            // A fresh menu replaces the old one on every call, so item captions follow the current
            // _debugMode and _doNotDisturb states. The toggle handlers rebuild it right after
            // flipping their flag.
            _notifyContextMenu = new ContextMenu();
            _notifyContextMenu.MenuItems.Clear();
            var Item = new MenuItem();

            //Active MenuItem
            Item = new MenuItem("Update Settings", new EventHandler(MenuItemUpdateClick));
            // Update Settings is added whatever the Allow flags say, so a forced settings pass is
            // offered in every configuration.
            _notifyContextMenu.MenuItems.Add(Item);
            
            //Debug Mode MenuItem
            if(AllowDebugMode)
            {
                // The caption names the action a click will take: Debug Off while debug is on,
                // Debug On while it is off. The same click handler serves both.
                if(_debugMode)
                {
                    Item = new MenuItem("Debug Off", new EventHandler(MenuItemDebugClick));
                }
                else
                {
                    Item = new MenuItem("Debug On", new EventHandler(MenuItemDebugClick));
                }
                _notifyContextMenu.MenuItems.Add(Item);
            }

            //Do Not Disturb
            if(AllowDoNotDisturb)
            {
                // As with debug, the caption shows the next action: Cancel Do Not Disturb while it
                // is active, Do Not Disturb otherwise.
                if(_doNotDisturb)
                {
                    Item = new MenuItem("Cancel Do Not Disturb", new EventHandler(MenuItemDoNotDisturbClick));
                }
                else
                {
                    Item = new MenuItem("Do Not Disturb", new EventHandler(MenuItemDoNotDisturbClick));
                }
                _notifyContextMenu.MenuItems.Add(Item);
            }
            
            //Close
            if(AllowClose)
            {
                // Close appears only while QC_AllowClientClose was 1 on the last settings pass.
                Item = new MenuItem("Close", new EventHandler(MenuItemCloseClick));
                _notifyContextMenu.MenuItems.Add(Item);
            }
            
            //apply to notify Icon
            notifyIcon.ContextMenu = _notifyContextMenu;
            
        }

        /// <summary>
        /// On menu item Close clicked: mechanism to handle POST closed clean-up
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemCloseClick(object sender,EventArgs e)
        {           
            // Close raises FormClosing, which saves the form location to the database when it
            // differs from the initial one.
            this.Close();
            
        }

        /// <summary>
        /// On menu item update clicked, user can force update user settings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemUpdateClick(object sender,EventArgs e)
        {
            // Runs a full settings pass right away: the same work the settings timer does, ending
            // with a rebuilt menu and a restarted settings timer.
            LoadSettings();

        }

        /// <summary>
        /// On menu item Do Not Disturb clicked, toggle Do Not Disturb
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemDoNotDisturbClick(object sender,EventArgs e)
        {
            // Do Not Disturb only affects alerts not yet shown. CheckForAlerts skips creating a
            // pop-up while it is on, unless the button has OverRideDoNotDisturb set. Pop-ups
            // already open stay open. A skipped request is tried again on each poll, so it appears
            // once this is cancelled, if it is still open.
            _doNotDisturb = !_doNotDisturb;

            // The tray icon shows the state at a glance: a separate Do Not Disturb icon while
            // active, the standard icon otherwise.
            if(_doNotDisturb)
            {
                //do not disturb icon
                notifyIcon.Icon =  Resources.QuickCall_4___Application_Button___Do_Not_Disturb;
            
            }
            else
            {
                //Standard Icon
                notifyIcon.Icon =  Resources.QuickCall_4___Application_Button;
            }

            // Rebuilt so the menu caption flips to the opposite action.
            PopulateContextMenu();

        }

        /// <summary>
        /// On menu item debug clicked, toggle debug mode
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemDebugClick(object sender,EventArgs e)
        {
            // While on, DebugLogError writes the built button and alert queries to log.txt on
            // every pass. This only takes effect through the menu, which offers it when
            // QC_AllowClientDebugMode is 1.
            _debugMode = !_debugMode;

            // Rebuilt so the caption shows Debug Off or Debug On to match.
            PopulateContextMenu();

        }

        /// <summary>
        /// Event on form closing, gracefully tidy up before close, for example writing location
        /// to database
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void QC4_MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {

            // Saves only when the form sits somewhere other than _initialScreenLocation and a
            // connection object exists. That field is set from the stored QCLocation by the
            // DBConnected and Load handlers, and dragging does not change it. The value is stored
            // as X,Y, the same format the DBConnected handler parses back.
            if(this.Location != _initialScreenLocation && _databaseConnection != null)
            {
                _databaseConnection.SaveUserSettingValue("QCLocation",this.Location.X.ToString() +  "," + this.Location.Y.ToString(),System.Environment.MachineName,System.Environment.UserDomainName + "\\" +System.Environment.UserName);
            }
        }

		/// <summary>
		/// Event log: to eventually get all entries and combine to a _clntlog
		/// Logging function
		/// </summary>
		/// <param name="message"></param>
		private void LogError(string message)
        {
            // Appends a timestamped entry to log.txt in the application's base directory. Any I/O
            // failure is swallowed, so a logging call does not throw back into the caller.
            try
            {
                using(StreamWriter outputFile = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "\\log.txt"))
                {
                    // Each entry is a blank line, then the long time and long date, then the
                    // message on its own line indented by one space.
                    outputFile.WriteLine("\r\n{0} {1} \r\n {2}",DateTime.Now.ToLongTimeString(),DateTime.Now.ToLongDateString(),message);
                }            
            }
            catch
            {
                //pass
            }
        }

		/// <summary>
		/// Debug Logging function
		/// </summary>
		/// <param name="message"></param>
		private void DebugLogError(string message)
        {
            // Same file and format as LogError, but it writes only while debug mode has been
            // switched on from the tray menu.
            try
            {
                if(_debugMode)
                {
                    using(StreamWriter outputFile = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "\\log.txt"))
                    {
                        outputFile.WriteLine("\r\n{0} {1} \r\n {2}",DateTime.Now.ToLongTimeString(),DateTime.Now.ToLongDateString(),message);
                    }
                }
            }
            catch
            {
                //pass
            }
        }

        /// <summary>
        /// Database logging function
        /// </summary>
        /// <param name="message"></param>
        private void LogToDatabase(string message)
        {
            if(_verboseLoggingMode)
            {
                //if the connection has been initialised else log to file
                if(_databaseConnection != null)
                {
                    //if the connection is up, else log to file
                    if(_databaseConnection.IsConnected)
                    {
                        //query to insert
                        string q = "INSERT INTO qcLogging (networkName,userName,logEntry) VALUES ('" 
                            + _databaseConnection.SqlSafe(System.Environment.MachineName) + "','" 
                            + _databaseConnection.SqlSafe(System.Environment.UserDomainName + "\\" +System.Environment.UserName) + "','" 
                            + _databaseConnection.SqlSafe(message) + "')";

                        //run to db
                        _databaseConnection.ExecuteNonQuery(q);
                    }
                    else
                    {
                        //alternatively log to file if there is no database connection
                        LogError(message);
                    }
                }
            }
        }

        /// <summary>
        /// Purge database logging entries
        /// </summary>
        private void ClearDatabaseLog()
        {
            //query to delete
            string q = "DELETE FROM qcLogging WHERE networkName='" 
                + _databaseConnection.SqlSafe(System.Environment.MachineName) + "'";
            
            //run to db
            _databaseConnection.ExecuteNonQuery(q);
        }

        /// <summary>
        /// Event triggered on retrieving INI settings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _iniSettings_ConnectionINILoadComplete(object sender, ConnectionEventArgs e)
        {
            //check something is retrieved
            if(_iniSettings != null)
            {
                //DNS resolver to provide url resolution
                DomainNameSystem DNSResolver = new DomainNameSystem();

                // There are two checks before any connect attempt: the INI server name must
                // resolve, then answer a ping. Either failure logs and arms the retry timer while
                // _databaseConnection stays unset, so the retry reloads the INI instead of
                // reconnecting.
                if(DNSResolver.CheckForDNSRecord(_iniSettings.Server))
                {
                    if(DNSResolver.PingHost(_iniSettings.Server))
                    {
                        //initialise sql connect for app
                        _databaseConnection = new SQLUniversal();

                        //pass over server,instance,database
                        _databaseConnection.DBHostServer = _iniSettings.Server;
                        _databaseConnection.DBHostInstance = _iniSettings.Instance;
                        _databaseConnection.DBHostDatabase = _iniSettings.Database;
                        
                        //attach emit events atuomatically handled in a connection monitor class on database connection
                        _databaseConnection.DBConnected += new ConnectedEventHandler(_databaseConnection_DBConnected);
                        // Both outcome handlers are attached before Connect so its result reaches
                        // them. DBConnected drives the rest of start-up, and DBFailedConnecting
                        // arms the retry timer.
                        _databaseConnection.DBFailedConnecting += new ConnectionFailedEventHandler(_databaseConnection_DBFailedConnecting);

                        //fire event
                        _databaseConnection.Connect("YOUR_CONNECT_TOKEN_HERE");
                    }
                    else
                    {
                        LogError("Unable to contact server, check that it is online and that the firewall is configured correctly");
                        // When the retry fires it finds no connection object and reloads
                        // connection.ini, so a corrected server name is picked up without
                        // restarting the program.
                        _timerDatabaseConnectionRetry.Start();
                    }
                }
                else
                {
                    LogError("Unable to resolve host name, please check server name in connection.ini");
                    _timerDatabaseConnectionRetry.Start();
                }

            }
            else
            {
                LogError("General Connection Error");
                _timerDatabaseConnectionRetry.Start();
            }
        }

        /// <summary>
        /// Event triggered on ini pass-thru configuration error
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _iniSettings_ConnectionINIPassThruError(object sender, ConnectionEventArgs e)
        {
            LogError("INI PT Error");
            _closedCheckTimer.Start();
            _forceClose = true;
        }

        /// <summary>
        /// Event triggered on INI cant read error
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _iniSettings_ConnectionINICantReadError(object sender, ConnectionEventArgs e)
        {
            LogError("INI Read Error");
            LogError(e.Exception);
            LogToDatabase(e.Exception);
            _closedCheckTimer.Start();
            _forceClose = true;
        }

        /// <summary>
        /// Event triggered on ini general error
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _iniSettings_ConnectionINIError(object sender, ConnectionEventArgs e)
        {
            LogError("INI Error");
            _closedCheckTimer.Start();
            _forceClose = true;
        }

        /// <summary>
        /// Event on retry database
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _timerDatabaseConnectionRetry_Tick(object sender, EventArgs e)
        {
            //stop the timer
            _timerDatabaseConnectionRetry.Stop();
            
            // Each tick is a single attempt: the timer was stopped just above and starts again
            // only if a failure handler runs.
            LogError("Retrying database connection");

            //if the connect object has been created try reconnect
            if(_databaseConnection != null)
            {
                // Once a connection object exists, the same server settings are retried. The form
                // is hidden, fully transparent and minimised, meanwhile. Only a later LoadSettings
                // pass with buttons and a valid license shows it again.
                _databaseConnection.Connect("YOUR_CONNECT_TOKEN_HERE");
                if(this.InvokeRequired)
                {
                    this.BeginInvoke((MethodInvoker)  (() =>
                    {
                        this.Opacity = 0;
                        this.WindowState = FormWindowState.Minimized; 
                    }));
                }
                else
                {
                    this.Opacity = 0;
                    this.WindowState = FormWindowState.Minimized; 
                }
        
            }
            else
            {                
                //reload the connection settings
                _iniSettings.LoadSettingsFromIni();
                // Both branches hide the form in the same way. The BeginInvoke branch posts the
                // change to the UI thread when this code is not already running there.
                if(this.InvokeRequired)
                {
                    this.BeginInvoke((MethodInvoker)  (() =>
                    {
                        this.Opacity = 0;
                        this.WindowState = FormWindowState.Minimized; 
                    }));
                }
                else
                {
                    this.Opacity = 0;
                    this.WindowState = FormWindowState.Minimized; 
                }
            }

        }

        /// <summary>
        /// Event on database has failed to connect
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _databaseConnection_DBFailedConnecting(object sender, EventArgs e)
        {
            
            LogError("Database connection failed");
            // After a failed connect, 15 seconds pass before the retry tick calls Connect again on
            // the same object.
            _timerDatabaseConnectionRetry.Start();
        }

        /// <summary>
        /// Event on database has connected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _databaseConnection_DBConnected(object sender, EventArgs e)
        {
            //context-state variables such as SQL query's etc...
            string sql = "";
            
            // Start-up after connecting follows a fixed order. The verbose flag comes first so the
            // later steps can log, then screen position, workstation location, user ID, optional
            // sign-in, usrLocation rows, client registration and finally LoadSettings. The order
            // matters because _location and _userID found here are used by the later queries and
            // by every settings and alert pass.
            if(_databaseConnection.GetSettingValueNoHostName("QC_QCClientEnableVerboseLogging") == "1")
            {
                _verboseLoggingMode = true;
                
            }
            else
            {
                _verboseLoggingMode = false;
                
            }

            //initalise string for get location
            string location = "0,0";
      
            //get database stored user location                 
            location = _databaseConnection.GetUserSettingValue("QCLocation",System.Environment.MachineName,System.Environment.UserDomainName + "\\" + System.Environment.UserName);
            
            //variable to stored valid location saved
            int xValue = 0;
            int yValue = 0;
            
            //process location
            if(location.Split(',').Count() == 2)
            {
                // Only a value with exactly two comma-separated parts is parsed. A part that is
                // not an integer becomes 0. For example, 1200,340 gives (1200,340), while 1200
                // alone or an empty value gives (0,0).
                Int32.TryParse(location.Split(',')[0],out xValue);
                Int32.TryParse(location.Split(',')[1],out yValue);
            }
            
            //set initial screen location
            _initialScreenLocation = new Point(xValue,yValue);

            //check that initial location is visible on screens
            bool onScreen = false;
            
            foreach (Screen screen in Screen.AllScreens)
            {
                // The point must lie strictly inside a screen's bounds. A point on an edge counts
                // as off-screen. So the unsaved default (0,0) fails on a primary screen whose left
                // and top are 0, and the form stays where it is.
                if(_initialScreenLocation.X<screen.Bounds.Right && _initialScreenLocation.X>screen.Bounds.Left  && _initialScreenLocation.Y>screen.Bounds.Top && _initialScreenLocation.Y<screen.Bounds.Bottom)
                    onScreen = true;
            }
            if(!onScreen)
            {
                // If the point is off every screen, the form keeps its current place, and the flag
                // asks Form Load to take that place as the initial location.
                _initialScreenLocation = this.Location;
                _captureInitialLocation = true;
            }
            
            //move the cursor back to last saved location
            this.Location = _initialScreenLocation;
            
            LogToDatabase("Location set: " + _initialScreenLocation.X.ToString()  + ":" + _initialScreenLocation.Y.ToString());

            //get location from sql
            _location = "";
            
            //get location from computer name
            try
            {
                // TOP 1 limits the lookup to one row. The description is preferred, and the
                // location reference is used when the description is empty.
                sql = "SELECT TOP 1 locationRef,locationDescription FROM qcLocationLookup WHERE computerName='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "'";

                //initialse required sql processors.
                SqlConnection cn = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand command = new SqlCommand(sql,cn);        
                
                //open connection
                cn.Open();
                
                //initialise high level data struct
                SqlDataReader dr = command.ExecuteReader();
                
                while(dr.Read())
                {
                    _location = dr[1].ToString();
                    if(_location=="")
                        _location = dr[0].ToString();
                    
                }
                dr.Close();
                cn.Close();
                
                //query for new machine to register id from enviroment
                if(_location == "")
                {                                        
                    // A machine with no lookup row is registered with its machine name as
                    // locationRef, and that name becomes _location. Because _location is set
                    // before the insert, it stays non-empty even if the insert fails; it ends up
                    // empty only when the lookup itself throws.
                    LogToDatabase("Registering workstation and location");
                    _location =  System.Environment.MachineName;
                    sql = "INSERT INTO qcLocationLookup (computerName,locationRef) VALUES ('" +  _databaseConnection.SqlSafe(System.Environment.MachineName) + "','" +_databaseConnection.SqlSafe(System.Environment.MachineName) + "')";
                    cn = new SqlConnection(_databaseConnection.ConnectionString);
                    command = new SqlCommand(sql,cn);   
                    cn.Open();
                    command.ExecuteNonQuery();
                    cn.Close();
                    
                }
                
                LogToDatabase("Location loaded: " + _location);
            }
            catch
            {
                LogToDatabase("Error loading location");
            }

            //get local user Id
            _userID = "";
            
            try
            {
                if((System.Environment.UserDomainName + "\\" +System.Environment.UserName) != "")
                {
                    sql ="SELECT TOP 1 fkUserID FROM usrAccountLink JOIN sysAccountTypes ON usrAccountLink.FKaccountTypeID = sysAccountTypes.accountTypeID WHERE username ='" + _databaseConnection.SqlSafe(System.Environment.UserDomainName + "\\" + System.Environment.UserName) +"' AND usrAccountLink.isActive=1 AND sysAccountTypes.typeShort='AD'";

                    //initialse required sql processors.
                    SqlConnection cn = new SqlConnection(_databaseConnection.ConnectionString);
                    SqlCommand command = new SqlCommand(sql,cn);        
                
                    //open connection
                    cn.Open();
                
                    //initialise high level data struct
                    SqlDataReader dr = command.ExecuteReader();
                
                    while(dr.Read())
                    {
                        _userID = dr[0].ToString();
                    }
                    
                    //close connection
                    cn.Close();
                    dr = null;
                    command.Dispose();
                    
                    LogToDatabase("UserID loaded: " + _userID);
                }
                else
                {
                    LogToDatabase("Username error");
                }

            }
            catch
            {
                LogToDatabase("Error loading User ID");
            }
            
            // Auto sign-in runs only when it is enabled and both location and user are known. It
            // inserts a signed-in usrLog row unless the user already has an open one (signedIn=1
            // with no sign-out time), so repeated starts do not stack sign-ins.
            if(_databaseConnection.GetSettingValueNoHostName("EnableWorkstationAutoSignIn")=="1")
            {
                //create automatic user sign-in
                if(_location != "" && _userID!="")
                {
                    //query to update location
                    sql= "IF NOT EXISTS (SELECT * FROM usrLog WHERE signedIn=1 AND FKuserID='" + _databaseConnection.SqlSafe(_userID) +"' AND signedOutTimeStamp IS NULL) BEGIN INSERT INTO usrLog (FKUserID,signedIn,SignedInLocation,SignedInByFKUserID,SignedInMethod) VALUES ('" +  _databaseConnection.SqlSafe(_userID) +"',1,'" + _databaseConnection.SqlSafe(_location) + "','" + _databaseConnection.SqlSafe(_userID)  + "','Using auto sign-in on workstation') END";
                
                    //run to db
                    _databaseConnection.ExecuteNonQuery(sql);
                }

            }
            else
            {
                LogToDatabase("Auto sign-in disabled");
            }

            //update the machine login
            //insert new location or update		
            sql = "";
            // With a user ID, the batch first closes this user's open rows on other machines, then
            // closes other users' open rows on this machine. After that it either inserts a row
            // for this user and machine or refreshes lastEdit on the existing open one.
            if(_userID != "")
            {
                //close-down last recorded service instances
                sql= "UPDATE usrLocation SET logoutTime=GETDATE(), lastEdit=GETDATE() WHERE FKuserID='" + _databaseConnection.SqlSafe(_userID) +"' AND logoutTime IS NULL AND NOT computerName='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "'";


                //update if user/machine match exist
                sql +=" UPDATE usrLocation SET logoutTime=GETDATE(), lastEdit=GETDATE() WHERE computerName='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' AND logoutTime IS NULL  AND NOT FKuserID='" + _databaseConnection.SqlSafe(_userID) +"'";   

                //else insert new
                sql += " SELECT usrLocationID FROM usrLocation WHERE userName='" + _databaseConnection.SqlSafe(System.Environment.UserDomainName + "\\" +System.Environment.UserName) +  "' AND logoutTime IS NULL AND computerName='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "'" ;

                // @@ROWCOUNT here is the row count of the SELECT just before it. So the insert
                // runs only when no open row exists for this user name on this machine, and the
                // ELSE branch only refreshes lastEdit.
                sql +=" IF @@ROWCOUNT = 0 "; 

                sql +=" BEGIN "; 

                sql +=" INSERT INTO usrLocation(locationRef, locationDescription, computerName, userName, fkUserID) VALUES('" + _databaseConnection.SqlSafe(_location) + "', '" + _databaseConnection.SqlSafe(_location) +"', '" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "','"+ _databaseConnection.SqlSafe(System.Environment.UserDomainName + "\\" +System.Environment.UserName)+ "', '" +  _databaseConnection.SqlSafe(_userID) +"') "; 

                sql +=" END "; 

                sql +=" ELSE "; 

                sql +=" BEGIN "; 

                sql +=" UPDATE usrLocation SET lastedit = GETDATE() WHERE userName = '" +  _databaseConnection.SqlSafe(System.Environment.UserDomainName + "\\" +System.Environment.UserName) + "' AND logoutTime IS NULL AND computerName = '" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' "; 

                sql +=" END "; 
                LogToDatabase("Updating users location");
            }
            else
            {
                // Without a user ID, no rows are logged out. Only the insert-or-refresh part runs,
                // and the inserted row has no fkUserID.
                sql +=" SELECT usrLocationID FROM usrLocation WHERE userName='" + _databaseConnection.SqlSafe(System.Environment.UserDomainName + "\\" +System.Environment.UserName) +  "' AND logoutTime IS NULL AND computerName='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "'"; 

                sql +=" IF @@ROWCOUNT = 0 "; 

                sql +=" BEGIN"; 

                sql +=" INSERT INTO usrLocation(locationRef, locationDescription, computerName, userName) VALUES('" +  _databaseConnection.SqlSafe(_location) + "', '" +_databaseConnection.SqlSafe(_location) +  "',  '" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "','" + _databaseConnection.SqlSafe(System.Environment.UserDomainName + "\\" +System.Environment.UserName) + "') "; 

                sql +=" END "; 

                sql +=" ELSE "; 

                sql +=" BEGIN "; 

                sql +=" UPDATE usrLocation SET lastedit = GETDATE() WHERE userName = '" + _databaseConnection.SqlSafe(System.Environment.UserDomainName) + "\\" + _databaseConnection.SqlSafe(System.Environment.UserName) + "' AND logoutTime IS NULL AND computerName = '" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' "; 

                sql +=" END"; 
                LogToDatabase("Updating users location - no user ID");
            }

            if(sql != "")
               _databaseConnection.ExecuteNonQuery(sql);

           LogToDatabase("Software registration");

            //register client
            sql ="DECLARE @UUID UNIQUEIDENTIFIER\r\n" +
                                "                            DECLARE @Version VARCHAR(100)\r\n" +
                                "                            DECLARE @buildDate VARCHAR(100)\r\n" +
                                "                            DECLARE @NetworkName VARCHAR(250)\r\n" +
                                "                            DECLARE @UserName VARCHAR(250)\r\n" +
                                "\r\n" +
                                "                            SET @Version='" + _databaseConnection.SqlSafe(_appVersion) + "'\r\n" +
                                "                            SET @buildDate='" + _databaseConnection.SqlSafe(_appBuildDate) + "'\r\n" +
                                "                            SET @NetworkName='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "'\r\n" +
                                "                            SET @UserName = '" + _databaseConnection.SqlSafe(System.Environment.UserDomainName + "\\" +System.Environment.UserName) + "'\r\n" +
                                "\r\n" +
                                "                            IF NOT EXISTS (SELECT * FROM qcRegisterComputer WHERE networkName=@NetworkName)\r\n" +
                                "                            BEGIN\r\n" +	
                                "	                            INSERT INTO qcRegisterComputer (networkName,versionCode,buildDate) VALUES (@NetworkName,@Version,@buildDate)\r\n" +
                                "                            END\r\n" +
                                "                            ELSE\r\n" +
                                "                            BEGIN\r\n" +
                                "	                            UPDATE qcRegisterComputer SET  versionCode=@Version,buildDate=@buildDate,lastedit=GETDATE() WHERE networkName=@NetworkName\r\n" +
                                "                            END\r\n" +
                                "                            SELECT @UUID=FKuserId FROM usrAccountLink WHERE username=@UserName  AND FKaccountTypeID=(SELECT TOP 1 accountTypeID FROM sysAccountTypes WHERE typeShort='AD')\r\n" +
                                "                            IF NOT EXISTS (SELECT * FROM qcRegisterUser WHERE username=@UserName )\r\n" +
                                "                            BEGIN\r\n" +
                                "	                            INSERT INTO qcRegisterUser (username,FKUserID,NetworkName) VALUES (@UserName ,@UUID,@NetworkName)\r\n" +
                                "                            END\r\n" +
                                "                            ELSE\r\n" +
                                "                            BEGIN\r\n" +
                                "	                            UPDATE qcRegisterUser SET lastEdit=GETDATE(), networkName=@NetworkName, FKuserID=@UUID WHERE username=@UserName \r\n" +
                                "                            END";

            //pass over register client query
            _databaseConnection.ExecuteNonQuery(sql);

            
           //notify client of context-uknown user error
           if(_userID == "" )
           {
               // MessageBox.Show is modal, so this handler waits until the message is dismissed
               // and LoadSettings runs only afterwards. The message is shown only if the
               // QC_QCClientShowUnknownUserDialogue setting is 1.
               if(_databaseConnection.GetSettingValueNoHostName("QC_QCClientShowUnknownUserDialogue") =="1")
               {
                   MessageBox.Show("The current user (" + System.Environment.UserDomainName + "\\" +System.Environment.UserName + ") is unknown, please contact your system administrator");
              
               
               }
           }
           //update new user settings stored in datbase and apply to clients
           LoadSettings();

           

        }

        /// <summary>
        /// Event on form load
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void QC4_MainForm_Load(object sender, EventArgs e)
        {
            // Using the gray back colour as TransparencyKey makes every gray pixel see-through.
            // The picture button gets the same colour, so its background vanishes too, and only
            // the button image and the button controls stay visible.
            this.TransparencyKey = this.BackColor;
            // The workspace panel, which holds the border and fill images, moves to the corner and
            // takes the expanded size. LocateButtons later resizes it to fit the grid.
            _panelWorkspace.Location = new Point(0,0);
            _panelWorkspace.Size = _formExpandedSize;
            _pictureBoxButton.BringToFront();
            _pictureBoxButton.Location = new Point(0,0);
            _pictureBoxButton.BackColor = this.BackColor;

            //Initialise context menu for notifyicon
            AddContextMenu();

            // The DBConnected handler sets this flag when the stored position was off-screen, so
            // the form keeps its current place.
            if(_captureInitialLocation)
            {
                _initialScreenLocation = this.Location;
            }
            //move the cursor back to last saved location
            this.Location = _initialScreenLocation;
                        
            // The form starts collapsed to the picture-button size. The click handler switches
            // between this size and _formExpandedSize.
            this.Size = _formColapsedSize;
            _pictureBoxButton.BringToFront();
            _pictureBoxButton.Location = new Point(0,0);
            _timerCheckForAlertReponses.Start();
             
        }

        /// <summary>
        /// Event poll for check closed state database
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _closedCheckTimer_Elapsed(object sender, _Timers.ElapsedEventArgs e)
        {
            // Stopped at the first elapse, so the exit check happens once per start.
            this._closedCheckTimer.Stop();
            
            //if demand force close perform
            if(this._forceClose)
            {
                LogToDatabase("Application Closed 151");
                // Elapsed runs on a pool thread, so Application.Exit is posted to the UI thread
                // instead of being called here.
                this.BeginInvoke((MethodInvoker)  (() => Application.Exit()));
            }
        
        }

        /// <summary>
        /// Get all users registered to specific button
        /// </summary>
        /// <param name="buttonID"></param>
        /// <returns></returns>
        private List<string> LoadRecUsers(string buttonID)
        {
            // Returns the user IDs that should receive a button's alerts: users linked directly,
            // combined with members of groups linked to the button. UNION drops duplicates. On a
            // database error it returns whatever was read before the error, usually an empty list.
            List<string> _recievingUsers = new List<string>();

            try
            {
                //select all pure users linked
                string sql = "SELECT fkuserID FROM qcButtonRecUserLinks WHERE FKButtonID=@buttonID"
                            + "\r\nUNION\r\nSELECT fkuserID FROM usrGroupMembership JOIN qcButtonRecGroupLinks ON usrGroupMembership.FKgroupID=qcButtonRecGroupLinks.fkgroupID "
                            + " AND fkButtonID=@buttonID\r\n"
                            + "GROUP BY fkuserID";
                
                //initialse required sql processors.
                SqlConnection cn = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand command = new SqlCommand(sql,cn);        
                // Here the button ID is passed as a query parameter, not concatenated into the
                // text.
                command.Parameters.AddWithValue("@buttonID", buttonID);
                
                //open connection
                cn.Open();
                
                //initialise high level data struct
                SqlDataReader dr = command.ExecuteReader();
                
                //output results for each query string
                while(dr.Read())
                {
                    _recievingUsers.Add(dr[0].ToString());
                }
                
                //close connection
                dr.Close();
                cn.Close();
                command.Dispose();
            }
            catch
            {
                
            }

            return _recievingUsers;
        }

        /// <summary>
        /// Get all computers registered to specific button
        /// </summary>
        /// <param name="buttonID"></param>
        /// <returns></returns>
        private List<string> LoadRecComputers(string buttonID)
        {
            // Returns the computer names linked to the button. As in LoadRecUsers, an error yields
            // the names read so far, often none.
            List<string> _recievingComputers = new List<string>();

            try
            {
                //select all computers linked
                string sql = "SELECT computerName FROM qcButtonRecComputerLinks WHERE FKButtonID=@buttonID";

                //initialse required sql processors.
                SqlConnection cn = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand command = new SqlCommand(sql,cn);        
                command.Parameters.AddWithValue("@buttonID", buttonID);
                
                //open connection
                cn.Open();
                
                //initialise high level data struct
                SqlDataReader dr = command.ExecuteReader();
                
                //output results for each query string
                while(dr.Read())
                {
                    _recievingComputers.Add(dr[0].ToString());
                }
                
                //close connection
                dr.Close();
                cn.Close();
                command.Dispose();
            }
            catch
            {
                
            }

            return _recievingComputers;
        }

        /// <summary>
        /// Draws the whole source image, scaled, into a new bitmap of the given width and height
        /// with the source's DPI and high-quality bicubic settings. The caller owns the result. In
        /// this form each result is drawn once onto a framed tile.
        /// </summary>
        public static Bitmap ResizeImage(Image image, int width, int height)
        {
            var destRect = new Rectangle(0,0, width, height);
            var destImage = new Bitmap(width, height);

            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                // SourceCopy writes source pixels, alpha included, over the new bitmap instead of
                // blending them with it.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new ImageAttributes())
                {
                    // Mirroring the image beyond its edges during sampling stops the bicubic
                    // filter from pulling transparent pixels into the border, which would
                    // otherwise leave a faint halo.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }

        /// <summary>
        /// Event called for polling settings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _timerCheckForSettingChanges_Elapsed(object sender, _Timers.ElapsedEventArgs e)
        {                
            //only process if the connection has been made
            if(_databaseConnection != null)
            {
                
                // SynchronizingObject puts this on the UI thread. While the connection is down the
                // pass is skipped, and the timer, which keeps its default AutoReset, fires again
                // at its current interval.
                if(_databaseConnection.IsConnected)
                {
                    LoadSettings();
                }
            }
            
        }

        /// <summary>
        /// Read the database settings providing configuration for client
        /// </summary>
        private void LoadSettings()
        {
            // Each pass works through logging flags, poll intervals and menu permissions, then the
            // license, then the button list diffed against _buttonItems, then layout and
            // visibility, then the tray menu. The settings timer is stopped first and started
            // last, so its interval and countdown restart after every pass.
            int buttonSideLength = 40;
            bool SettingsChanged = false;
            //stop timer
            _timerCheckForSettingChanges.Stop();

            if(_databaseConnection.GetSettingValueNoHostName("QC_QCClientEnableVerboseLogging") == "1")
            {
                _verboseLoggingMode = true;
                // The log clear and the connect line happen once per enabled period. _initialised
                // stays true until a pass finds verbose logging off.
                if(!_initialised)
                {
                    if(_databaseConnection.GetSettingValueNoHostName("QC_QCClientVerboseLoggingClearLog") == "1")
                    {
                        ClearDatabaseLog();
                        LogToDatabase("Log cleared");
                        
                    }        
                    LogToDatabase("Connected as " + System.Environment.UserDomainName + "\\" +System.Environment.UserName + ", verbose logging enabled");
                
                    //set connection status flag
                    _initialised = true;
                }
            }
            else
            {
                _verboseLoggingMode = false;
                //make sure it starts over next time
                _initialised = false;
            }

            //variables
            int _clientLoadSettingsInterval = 360000;
            // These initial values are overwritten: TryParse writes 0 when a value cannot be
            // parsed, and the range checks below then replace it. For example, a missing
            // QC_AlertCheckInterval parses to 0 and becomes 15000, not 30000.
            int _alertCheckInterval = 30000;
            int _alertResponseInterval = 360000;
            
            Int32.TryParse(_databaseConnection.GetSettingValueNoHostName("QC_ClientSettingsUpdateInterval"),out _clientLoadSettingsInterval);
            Int32.TryParse(_databaseConnection.GetSettingValueNoHostName("QC_AlertCheckInterval"),out _alertCheckInterval);
            Int32.TryParse(_databaseConnection.GetSettingValueNoHostName("QC_AlertResponseCheckInterval"),out _alertResponseInterval);
            
            if(_databaseConnection.GetSettingValueNoHostName("QC_AllowDoNotDisturb") == "1")
            {
                AllowDoNotDisturb = true;
            }
            else
            {
                AllowDoNotDisturb = false;
            }
            
            if(_databaseConnection.GetSettingValueNoHostName("QC_AllowClientClose") == "1")
            {
                AllowClose = true;
            }
            else
            {
                AllowClose = false;
            }
            
            if(_databaseConnection.GetSettingValueNoHostName("QC_AllowClientDebugMode") == "1")
            {
                AllowDebugMode = true;
            }
            else
            {
                AllowDebugMode = false;
            }
                        
            //error correction
            if(_clientLoadSettingsInterval < 2000) _clientLoadSettingsInterval = 360000;
            //error correction
            if(_alertCheckInterval < 2000) _alertCheckInterval = 15000;
            //error correction
            if(_alertResponseInterval < 2000) _alertResponseInterval = 15000;

            // The alert timer is restarted only when the interval really changed, so a pass does
            // not reset a countdown already in progress.
            if(_alertCheckInterval != _timerAlertCheck.Interval)
            {
                // The Windows Forms timer belongs to the UI thread. When this pass runs elsewhere,
                // the stop, interval change and start are posted there as one step.
                if(this.InvokeRequired)
                {
                    this.BeginInvoke((MethodInvoker)  (() => {
                        _timerAlertCheck.Stop();
                        _timerAlertCheck.Interval = _alertCheckInterval;
                        _timerAlertCheck.Start();
                    }));
                }
                else
                {
                    _timerAlertCheck.Stop();
                    _timerAlertCheck.Interval = _alertCheckInterval;
                    _timerAlertCheck.Start();
                }
                
                
                LogToDatabase("Alert check interval " + _timerAlertCheck.Interval.ToString());
            }
            
            // Same rule for the response timer: it is touched only on a real change, and always
            // through the UI thread.
            if(_alertResponseInterval != _timerCheckForAlertReponses.Interval)
            {
                if(this.InvokeRequired)
                {
                    this.BeginInvoke((MethodInvoker)  (() => {
                    _timerCheckForAlertReponses.Stop();
                    _timerCheckForAlertReponses.Interval = _alertResponseInterval;
                    _timerCheckForAlertReponses.Start();
                    }));
                }
                else
                {
                    _timerCheckForAlertReponses.Stop();
                    _timerCheckForAlertReponses.Interval = _alertResponseInterval;
                    _timerCheckForAlertReponses.Start();
                }

                LogToDatabase("Alert response check interval " + _timerCheckForAlertReponses.Interval.ToString());
            }

            // The settings timer is stopped at this point, so the new interval takes effect from
            // the Start at the end of this pass.
            if(_clientLoadSettingsInterval != _timerCheckForSettingChanges.Interval )
            {
                _timerCheckForSettingChanges.Interval = _clientLoadSettingsInterval;
                LogToDatabase("Setting Refresh set to " + _timerCheckForSettingChanges.Interval.ToString());
            }
         
            //apply license check
            ModuleLicensing MLicense = new ModuleLicensing();
            
            //pass database connection to new instance
            MLicense.InitialisedSQLConnection = _databaseConnection;
            //set the application code on the license validation
            MLicense.ApplicationIdent = _applicationIdent;
            
            //check and update license
            MLicense.CheckForValidQuickCall4License();
            
            // License state affects only the tray tooltip and the form's visibility. With an
            // invalid license the form is hidden, but buttons are still loaded and alerts are
            // still polled and shown.
            if(MLicense.IsLicenseValid)
            {
                _validLicense = true;
                string s = "QuickCall 4" + System.Environment.NewLine + "License Valid" + System.Environment.NewLine + "User: " + System.Environment.UserDomainName + "\\" + System.Environment.UserName;
                
                if(s.Length > 56)
                    s = s.Substring(0,56) + "...";
                
                
                //update the tooltip
                notifyIcon.Text =s;
                
            }
            else
            {
                LogToDatabase("Client license not found");
                //update the tooltip
                string s="QuickCall 4" + System.Environment.NewLine + "License Not Valid" + System.Environment.NewLine + "User: " + System.Environment.UserDomainName + "\\" + System.Environment.UserName;
                // Here the fixed part is 38 characters, because of the longer status line, so the
                // cut starts with user names over 18 characters.
                if(s.Length>56)
                    s=s.Substring(0,56) + "...";
                
                notifyIcon.Text = s;
                
                if(this.InvokeRequired)
                {
                    this.BeginInvoke((MethodInvoker)  (() => 
                    {
                        this.Opacity = 0;
                        this.WindowState = FormWindowState.Minimized; 
                    }));
                }
                else
                {
                    this.Opacity = 0;
                    this.WindowState = FormWindowState.Minimized; 
                }
                
                
                _validLicense = false;
            }
            
            //initialise local button container
             List<Button> _localButtons = new List<Button>();
             _localButtons.Clear();

            //purge container struct for all button instances
            List<ButtonControl> _buttonClean = new List<ButtonControl>();
            _buttonClean.Clear();

            List<Button> _allowList = new List<Button>();
            _allowList.Clear();

            //service configuration query's 
            string clientButtonQuery = "";
            
            //grab client configuration settings
            
            //if the user has been registered
            if(_userID != "")
            {                
                // With a user ID, the query combines four sources: buttons linked to this
                // computer, buttons linked to this user, buttons of active non-security groups the
                // user belongs to, and buttons marked for all computers or all users. UNION drops
                // exact duplicates, and the outer select sorts by displayOrder. The reader below
                // reads fields by position, 0 to 15, in this column order.
                clientButtonQuery ="SELECT buttonID,title,icon,sound,playSound,requiresConfirmation,clickType,enableAcknowledge,displayOrder,sendConfirmation,userInputRequired,userInputPrompt,userInputAllowBlank,lastEdit,RecieverSelection,OverRideDoNotDisturb FROM\r\n" +
                                    "(SELECT buttonID,title,icon,sound,playSound,requiresConfirmation,clickType,enableAcknowledge,displayOrder,sendConfirmation,userInputRequired,userInputPrompt,userInputAllowBlank ,lastEdit ,RecieverSelection,OverRideDoNotDisturb\r\n" +
                                    "FROM qcButton \r\n" +
                                    "JOIN qcButtonComputerLinks ON qcButton.buttonID=qcButtonComputerLinks.FKButtonID AND computerName='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' WHERE qcButton.isActive=1 AND (allComputers=0 AND isActive=1)\r\n" +
                                    "UNION\r\n" + 
                                    "SELECT buttonID,title,icon,sound,playSound,requiresConfirmation,clickType,enableAcknowledge,displayOrder,sendConfirmation,userInputRequired,userInputPrompt,userInputAllowBlank,lastEdit,RecieverSelection,OverRideDoNotDisturb   FROM qcButton \r\n" +
                                    "JOIN qcButtonUserLinks ON qcButton.buttonID=qcButtonUserLinks.FKButtonID AND FKUserID='" + _databaseConnection.SqlSafe(_userID) + "' WHERE qcButton.isActive=1 AND (allComputers=0 AND isActive=1)\r\n" + 
                                    "UNION\r\n" + 
                                    "SELECT buttonID,title,qcButton.icon,sound,playSound,requiresConfirmation,clickType,enableAcknowledge,qcButton.displayOrder,sendConfirmation,userInputRequired,userInputPrompt,userInputAllowBlank,lastEdit,RecieverSelection,OverRideDoNotDisturb   FROM qcButtonGroupLinks \r\n" +
                                    "JOIN usrGroupMembership ON qcButtonGroupLinks.fkGroupID=usrGroupMembership.FKgroupID \r\n" +
                                    "JOIN sysGroup ON usrGroupMembership.FKgroupID=sysGroup.groupID\r\n" +
                                    "JOIN qcButton ON qcButtonGroupLinks.FKButtonID=qcButton.buttonID AND qcButton.isActive=1\r\n" +
                                    "WHERE sysGroup.isActive=1 AND sysGroup.isSecurity=0 AND FKuserID='" + _databaseConnection.SqlSafe(_userID) + "'\r\n" +
                                    "UNION\r\n" + 
                                    "SELECT buttonID,title,icon,sound,playSound,requiresConfirmation,clickType,enableAcknowledge,displayOrder,sendConfirmation,userInputRequired,userInputPrompt,userInputAllowBlank ,lastEdit ,RecieverSelection,OverRideDoNotDisturb FROM qcButton WHERE qcButton.isActive=1 AND (allComputers=1 OR allUsers=1)\r\n" +
                                    "GROUP BY  buttonID,title,icon,sound,playSound,requiresConfirmation,clickType,enableAcknowledge,displayOrder,sendConfirmation,userInputRequired,userInputPrompt,userInputAllowBlank,lastEdit ,RecieverSelection,OverRideDoNotDisturb " +
                                    ") AS btns ORDER BY displayOrder";
            }
            else
            {
                //default to computer only
                clientButtonQuery = "SELECT buttonID,title,icon,sound,playSound,requiresConfirmation,clickType,enableAcknowledge,displayOrder,sendConfirmation,userInputRequired,userInputPrompt,userInputAllowBlank,lastEdit,RecieverSelection,OverRideDoNotDisturb  FROM qcButton \r\n" +
                                    "JOIN qcButtonComputerLinks ON qcButton.buttonID=qcButtonComputerLinks.FKButtonID AND computerName='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "'\r\nWHERE allComputers=0 AND isActive=1\r\nUNION\r\nSELECT  buttonID,title,icon,sound,playSound,requiresConfirmation,clickType,enableAcknowledge,displayOrder,sendConfirmation,userInputRequired,userInputPrompt,userInputAllowBlank,lastEdit,RecieverSelection,OverRideDoNotDisturb  FROM qcButton WHERE isActive=1 AND (allComputers=1 OR allUsers=1)" +
                                    "\r\nGROUP BY  buttonID,title,icon,sound,playSound,requiresConfirmation,clickType,enableAcknowledge,displayOrder,sendConfirmation,userInputRequired,userInputPrompt,userInputAllowBlank,lastEdit ,RecieverSelection,OverRideDoNotDisturb ORDER BY displayOrder";   
            }
            
            // Without a user ID, only computer-linked buttons and all-computers or all-users
            // buttons are offered. The query text goes to log.txt only in debug mode.
            DebugLogError(clientButtonQuery);


            /********** load buttons **********/
            try
            {
                //pass query for button collect into sql connection
                //initialse required sql processors.
                SqlConnection cn = new SqlConnection(_databaseConnection.ConnectionString);
                // Each row becomes a Button settings object that is not shown yet. An error midway
                // is caught, and the diff below then works only with the rows read before the
                // error.
                SqlCommand command2 = new SqlCommand(clientButtonQuery,cn);        
                
                //open connection
                cn.Open();
                
                //initialise high level data struct
                SqlDataReader dr = command2.ExecuteReader();
                
                //output results for each query string
                while(dr.Read())
                {
                    //initialise button instance
                    Button bt=new Button();
                    
                    //button icon
                    if(dr[2].ToString() != "")
                    {
                        // Icon and sound are binary columns. A NULL gives an empty string from
                        // ToString and is skipped, so the property keeps its default.
                        bt.Icon       = (byte[])dr[2];
                    }
                    //button title
                    bt.Title  = dr[1].ToString();
                    
                    //button sound
                    if(dr[3].ToString() != "")
                    {
                        bt.Sound              = (byte[])dr[3];
                    }
                    //button sound flag
                    if(dr[4].ToString().ToLower() == "true")
                    {
                        // Bit columns come back as bool, whose ToString is True or False.
                        // Lower-casing makes the comparison with true work, and a NULL, which
                        // reads as an empty string, counts as false.
                        bt.SoundEnabled   = true;
                    }
                    else
                    {
                        bt.SoundEnabled   = false;
                    }
                    
                    //require confirmation flag
                    if(dr[5].ToString().ToLower() == "true")
                    {
                        bt.RequiresConfirmation = true;
                    }
                    else
                    {
                        bt.RequiresConfirmation   = false;
                    }
                    
                    //mouse action (
                    int thisAction = 0;
                    // A NULL or non-numeric clickType becomes 0.
                    Int32.TryParse(dr[6].ToString(),out thisAction);
                    //mouse action type static
                    bt.MouseAction   = thisAction;
                    
                    //acknowledge required
                    if(dr[7].ToString().ToLower() == "true")
                    {
                        bt.RequiresAcknowledge = true;
                    }
                    else
                    {
                        bt.RequiresAcknowledge   = false;
                    }
                    
                    //button order
                    int thisOrder = 0;
                    Int32.TryParse(dr[8].ToString(),out thisOrder);
                    // Display order parses the same way: a bad value becomes 0, which sorts first.
                    bt.DisplayOrder   = thisOrder;
                    
                    //confirm submitted required
                    if(dr[9].ToString().ToLower() == "true")
                    {
                        bt.ConfirmSubmitted = true;
                    }
                    else
                    {
                        bt.ConfirmSubmitted = false;
                    }

                    //user input required
                    if(dr[10].ToString().ToLower() == "true")
                    {
                        bt.UserInputRequired = true;
                    }
                    else
                    {
                        bt.UserInputRequired = false;
                    }
                    
                    //user input prompt
                    bt.UserInputPrompt = dr[11].ToString();
                    
                    //user input prompt blank
                    if(dr[12].ToString().ToLower() == "true")
                        bt.UserInputAllowBlank = true;
                    else
                        bt.UserInputAllowBlank = false;
                    
                    //save last edit for comparison
                    bt.LastEdit = dr[13].ToString(); 
                    
                    //store user ID for user checks
                    bt.UserID = _userID; 
                    
                    // Column 14 is RecieverSelection, read with the same true/false rule as the
                    // other bit columns.
                    if(dr[14].ToString().ToLower() == "true")
                    {
                        bt.RecieverSelection = true ;
                    }
                    else
                    {
                        bt.RecieverSelection = false;
                    }
                    
                    // Two extra queries per button fetch its recipient users and computers. Each
                    // opens its own connection while this reader stays open on another.
                    bt.SendToUsers = LoadRecUsers(dr[0].ToString());
                    bt.SendToComputers = LoadRecComputers(dr[0].ToString());
                    
                    //attach objects to button
                    bt.Parent = this;
                    // ButtonID is the comparison key: the diff below matches it against each
                    // existing control's ButtonGUID.
                    bt.ButtonID = dr[0].ToString();
                    bt.ButtonSize = new Size(buttonSideLength,buttonSideLength);
                    //pass over database connection
                    bt.DatabaseConnection = _databaseConnection;
                    //add to client array
                    _localButtons.Add(bt);
                }
                
                //close connection
                dr.Close();
                cn.Close();
                command2.Dispose();
                
                LogToDatabase("Loaded " + _buttonItems.Count().ToString() + " buttons");

            }
            catch
            {
                LogToDatabase("Error loading buttons");
            }

            //process new settings retrieved from the database and check against existing instances

            //purge previous clean-off list incase previous event has died
            _buttonClean.Clear();

            //clone settings
            List<Button> _newButtonSettings = new List<Button>();
            _newButtonSettings.Clear();

            List<string> _removeButtonByGUID = new List<string>();

            //flag
            bool found=false;

            //forward comparison, check if the new instance isnt already attached
            foreach(Button thisNewButton in _localButtons)
            {
                // An ID already on screen with the same lastEdit is left alone. The same ID with a
                // different lastEdit queues the old control for removal but does not add new
                // settings in this pass; the full reload below brings it back. An unknown ID is
                // queued for adding. Any of these changes sets SettingsChanged.
                found = false;
                //check against existing button settings
                foreach(ButtonControl thisExistingButton in  _buttonItems)
                {
                    //if they match, and there hasnt been a lastedit update - do nothing
                    if(thisNewButton.ButtonID == thisExistingButton.ButtonGUID && thisNewButton.LastEdit == thisExistingButton.ButtonOject.LastEdit)
                    {
                        found=true;
                        
                    }
                    
                    //if they match but there was an update queue update
                    if(thisNewButton.ButtonID == thisExistingButton.ButtonGUID && thisNewButton.LastEdit != thisExistingButton.ButtonOject.LastEdit)
                    {
                        _removeButtonByGUID.Add(thisExistingButton.ButtonGUID);
                        found=true;
                        SettingsChanged = true;
                        
                    }
                }
                
                //if it hasnt matched with a button then it needs adding to client.
                if(!found)
                {
                    _newButtonSettings.Add(thisNewButton);
                    SettingsChanged = true;
                    
                }
                
            }
            
            //backwards process as the database might be deleted while the buttons have been rendered
            foreach(ButtonControl thisExistingButton in  _buttonItems)
            {
                // Any on-screen button whose ID no longer comes back from the database is queued
                // for removal.
                found = false;
                
                foreach(Button thisNewButton in _localButtons)
                {
                    //see if the item is found
                    if(thisNewButton.ButtonID == thisExistingButton.ButtonGUID)
                    {
                        found = true;
                    }
                }
                
                //if button is not found, log for removal
                if(!found)
                {
                    _removeButtonByGUID.Add(thisExistingButton.ButtonGUID);
                    SettingsChanged = true;
                    
                }
            }
            
            int matchIndex = 0;
            int position = 0;
            
            List<int> _removeButtonCheck = new List<int>();
            List<int> _removeControlCheck = new List<int>();
            
            //process button removals from database id
            foreach(string guid in _removeButtonByGUID)
            {
                // Converts each queued ID into its position in _buttonItems. If one ID appears
                // more than once, the last position wins.
                matchIndex = -1;
                position = 0;
                
                //forloop getting all the elements of the GUID we want to delete
                foreach(ButtonControl thisExistingButton in  _buttonItems)
                {
                    if(thisExistingButton.ButtonGUID == guid)
                        matchIndex = position;
                    
                    position++;
                }
                
                //if button found, schedule for removal
                if(matchIndex > -1)
                {
                    _removeButtonCheck.Add(matchIndex);
                }
            }
            
            matchIndex = 0;
            position = 0;
            
            foreach(int valToBeRemoved in _removeButtonCheck)
            {
                // Second conversion: from a _buttonItems position to the position of that button's
                // control in the form's Controls collection, which also holds the workspace panel
                // and the picture button.
                matchIndex = -1;
                position = 0;
                
                foreach(Control thisControl in Controls)
                {
                    if(thisControl ==  _buttonItems[valToBeRemoved].ControlObject)
                        matchIndex = position;
                    position++;
                    
                }
                
                if(matchIndex > -1)
                {
                    _removeControlCheck.Add(matchIndex);
                }
                
                
            }
            
            //process control removal list, from the last position back so earlier positions hold
            foreach(int ind in _removeControlCheck.OrderByDescending(i => i))
            {
                // RemoveAt only detaches the control and does not dispose it. When the removal is
                // posted through BeginInvoke it runs after this pass. By then the position may
                // point at a different control or none, and a failure is caught and ignored.
                if(this.InvokeRequired)
                {
                    this.BeginInvoke((MethodInvoker)  (() => {
                        try
                        {
                            //remove from client instance list
                            this.Controls.RemoveAt(ind);
                        }
                        catch
                        {
                            //pass
                        }
                    }));
                }
                else
                {
                    //remove from client instance list
                    this.Controls.RemoveAt(ind);
                }
            }
            
            //process button removal
            foreach(int valToBeRemoved in _removeButtonCheck.OrderByDescending(i => i))
            {
                // Removal by position in _buttonItems, from the last back, so positions gathered
                // before any RemoveAt still hold. An index past the end is ignored by the catch.
                try
                {
                    _buttonItems.RemoveAt(valToBeRemoved);
                }
                catch
                {
                    //pass
                }
            }
            
            //add each new button control
            foreach(Button instance in _newButtonSettings)
            {
                // Show is called on each new settings object. AddButton is the only method in this
                // form that appends to _buttonItems, recording the control with its ID and display
                // order.
                instance.Show();
            }
            
            //sort each button instance by display order just in-case ordering has been altered and
            //return final _buttonitems setting show actual combined instances added and removed
            _buttonItems = _buttonItems.OrderBy(o=>o.DisplayOrder).ToList();
            
            // After the sort by DisplayOrder above, a non-empty list is laid out in that order and
            // the form is shown if the license is valid. An empty list hides the whole form.
            if(_buttonItems.Count() >0)
            {
                if(this.InvokeRequired)
                {
                    // When this pass runs off the UI thread, the layout is posted behind any
                    // pending AddButton and removal work, so it runs after them.
                    this.BeginInvoke((MethodInvoker)  (() => LocateButtons(buttonSideLength)));
                }
                else
                {
                    LocateButtons(buttonSideLength);
                }

                // Buttons exist, but the form is revealed only with a valid license. Otherwise it
                // stays hidden from the license check above.
                if(_validLicense)
                {
                    if(this.InvokeRequired)
                    {
                        this.BeginInvoke((MethodInvoker)  (() => 
                        {
                            this.Opacity = 100;
                            this.WindowState = FormWindowState.Normal; 
                        }));
                    }
                    else
                    {
                        this.Opacity = 100;
                        this.WindowState = FormWindowState.Normal; 
                    }
                }
            }
            else
            {
                //hide whole client if there's nothing to display
                if(this.InvokeRequired)
                {
                    this.BeginInvoke((MethodInvoker)  (() => 
                    { 
                        this.Opacity = 0;
                        this.WindowState = FormWindowState.Minimized; 
                    }));
                }
                else
                {
                    this.Opacity = 0;
                    this.WindowState = FormWindowState.Minimized; 
                }
                LogToDatabase("Form hidden as no buttons have been assigned");
            }

            //view changes are made, bounce off database, and retrieve any changes.
            if(SettingsChanged && !_buttonChangeInterLock)
            {
                // When anything changed, the pass runs once more from scratch. Every control whose
                // name starts with button is disposed, _buttonItems is cleared, and LoadSettings
                // calls itself. In that nested pass the interlock is already set, so it takes the
                // else branch and clears the flag. The recursion therefore goes one level deep.
                _buttonChangeInterLock=true;
                
                //remove all current buttons to make system reload itself
                foreach (Control item in Controls.Cast<Control>().ToList())
                {
                    // The loop runs over a copy, because disposing a child removes it from
                    // Controls, and that would break a loop over the live collection.
                    if(item.Name.ToLower().StartsWith("button"))
                    {
                        if(this.InvokeRequired)
                        {
                            this.BeginInvoke((MethodInvoker)  (() => item.Dispose()));
                        }
                        else
                        {
                            item.Dispose();
                        }
                    }
                }
                
                //clear container for buttons
                _buttonItems.Clear();
                
                //reload settings to ensure that form is configured properly after fundemental user changes
                LoadSettings();
            }
            else
            {
                // Cleared so that the next pass that finds changes can trigger a full reload
                // again.
                _buttonChangeInterLock=false;
            }
            //Update Context Menu state
            PopulateContextMenu();
            //reset timer
            _timerCheckForSettingChanges.Start();
        }

        /// <summary>
        /// Arrange buttons according to config
        /// </summary>
        private void LocateButtons(int buttonSideLength)
        {
            // Lays the buttons out as a near-square grid inside the border panels, then sizes the
            // workspace and the expanded form to fit. The column count is the ceiling of the
            // square root of the button count: 5 buttons give 3 columns and 2 rows, and 10 give 4
            // columns and 3 rows.
            int _noSquares = 0;
            int _formRightPanel = _panelRight.Width;
            int _formBottomPanel = _panelBottom.Height;
            int _formTopPanel = _panelTop.Height;
            int _formLeftPanel = _panelBorderLeft.Width;
            // Counts the buttons placed in the current row, starting at 1. After a button is
            // placed, a count above _noSquares-1 wraps the row. With 3 columns: the first button
            // leaves 1, the second 2, and the third 3, which wraps. The count is reset to 0 and
            // the increment below makes it 1 again.
            int _squareLength = 1;
            int _noRows = 0;
            int _buttonMargin = 10;
            // The first button sits just inside the left and top border panels. Each next column
            // moves right by one side length plus the 10-pixel margin.
            int buttonLocationX = _formLeftPanel;
            int buttonLocationY = _formTopPanel;
            
            bool _firstButton = true;
            
            //get most square set-up
            _noSquares = Convert.ToInt32(Math.Ceiling(Math.Sqrt(_buttonItems.Count())));
            
            try
            {
                foreach (ButtonControl buttonObject in _buttonItems)
                {
                    //increase row count
                    if(_firstButton)
                    {
                        // _noRows grows once on the first button of each row, because
                        // _firstButton is set again after every wrap.
                        _noRows++;
                        _firstButton = false;
                    }
                    
                    //update button location
                    if(this.InvokeRequired)
                    {
                        this.BeginInvoke((MethodInvoker)  (() =>
                        {
                            //update button
                            buttonObject.ControlObject.Location = new Point(buttonLocationX,buttonLocationY);
                            
                            //debugging control
                            LogToDatabase("Button: " + buttonObject.ButtonGUID + " located: " + buttonLocationX.ToString() + "," + buttonLocationY.ToString());
                            
                        }));
                    }
                    else
                    {
                        //update button
                        buttonObject.ControlObject.Location = new Point(buttonLocationX,buttonLocationY);
                    }

                    //build square matrix
                    if(_squareLength > _noSquares-1)
                    {
                        //reset x-coord
                        buttonLocationX=_formLeftPanel;
                        //move to new row
                        buttonLocationY = buttonLocationY +  buttonSideLength +  _buttonMargin;
                        //reset row segment
                        _squareLength=0;
                        _firstButton =true;
                    }
                    else
                    {
                        //move y to next square point
                        buttonLocationX =  buttonLocationX +  buttonSideLength +  _buttonMargin;
                    }
                    
                    //duplicate array stepper
                    _squareLength++;
                    
                }
                
            }
            catch
            {
            }
                  
            //set form size
            _formExpandedSize = new Size(_formLeftPanel +  _formRightPanel + (_noSquares * buttonSideLength) +( (_noSquares-1) * _buttonMargin),_formTopPanel +  _formBottomPanel + (_noRows * buttonSideLength) +( (_noRows-1) * _buttonMargin));
            
            // With the designer's panel sizes (88 left, 20 right, 27 top, 18 bottom) and 5 buttons
            // of 40 pixels, the size is 88+20+3*40+2*10 = 248 wide by 27+18+2*40+1*10 = 135 high.
            this._panelWorkspace.Size = _formExpandedSize;            
                        
            // The form itself grows only while buttons are shown. When collapsed, it keeps the
            // picture-button size until the next click expands it.
            if(_showButtons)
            {
               if(this.InvokeRequired)
               {
                   this.BeginInvoke((MethodInvoker)  (() => this.Size = _formExpandedSize));
               }
               else
               {
                   this.Size = _formExpandedSize;
               }
            }
            
            //bring all buttons to front
            foreach (Control ctr in Controls)
            {
                // Only names starting with button_, the prefix AddButton gives, are brought
                // forward, so they sit above the workspace panel's border and fill images.
                if(ctr.Name.ToLower().StartsWith("button_"))
                {
                    ctr.BringToFront();
                }
            }
        }

        /// <summary>
        /// Enable dragging form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void QC4_MainForm_MouseDown(object sender, MouseEventArgs e)
        {
            // Mouse-down on the form arms dragging and records the grab offset and the starting
            // location. The picture button's click handler compares that starting location to tell
            // a drag from a click.
            _formMoveEnabled = true;
            _formMoveXOffset = e.X;
            _formMoveYOffset = e.Y;
            _formMoveStartingPoint = this.Location;
            
        }

        /// <summary>
        /// Move window with pointer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void QC4_MainForm_MouseMove(object sender, MouseEventArgs e)
        {
            int formMoveXHome= 0;
            int formMoveYHome = 0;
            
            if(_formMoveEnabled)
            {
                // e.X is relative to the form, which moves with the pointer, so e.X minus the
                // offset is the movement since the last position. Grabbed at x=10 with the pointer
                // now at 14, the form moves right by 4.
                formMoveXHome = (e.X-_formMoveXOffset) +  this.Location.X;
                formMoveYHome = (e.Y-_formMoveYOffset) +  this.Location.Y;
                
                this.Location = new Point(formMoveXHome,formMoveYHome);

            }

        }

        /// <summary>
        /// Disable dragging form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void QC4_MainForm_MouseUp(object sender, MouseEventArgs e)
        {
            _formMoveEnabled = false;
            // Dragging stops here. The new location is kept in memory and is written to the
            // database only when the form closes.
            _formMoveXOffset = e.X;
            _formMoveYOffset = e.Y;
        }

        /// <summary>
        /// Enable dragging form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _pictureBoxButton_MouseDown(object sender, MouseEventArgs e)
        {
            // The picture button sits at (0,0) on the form, so offsets relative to it give the
            // same movement as offsets relative to the form. This is why dragging the button moves
            // the whole window.
            _formMoveEnabled = true;
            _formMoveXOffset = e.X;
            _formMoveYOffset = e.Y;
            _formMoveStartingPoint = this.Location;
        }

        /// <summary>
        /// Move window with pointer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _pictureBoxButton_MouseMove(object sender, MouseEventArgs e)
        {
            int formMoveXHome= 0;
            int formMoveYHome = 0;
            
            if(_formMoveEnabled)
            {
                // Same arithmetic as the form's own move handler: the pointer's movement since the
                // last event is added to the form's location.
                formMoveXHome = (e.X-_formMoveXOffset) +  this.Location.X;
                formMoveYHome = (e.Y-_formMoveYOffset) +  this.Location.Y;
                
                this.Location = new Point(formMoveXHome,formMoveYHome);

            }

        }

        /// <summary>
        /// Disable dragging form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _pictureBoxButton_MouseUp(object sender, MouseEventArgs e)
        {
            // Ends the drag started on the picture button. MouseClick follows this event, and the
            // click handler compares the location with the starting point recorded at mouse-down.
            _formMoveEnabled = false;
            _formMoveXOffset = e.X;
            _formMoveYOffset = e.Y;
        }

        /// <summary>
        /// Event on show buttons toggle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _pictureBoxButton_MouseClick(object sender, MouseEventArgs e)
        {
            //if the window hasnt been moved user is first click toggling so expand buttons
            if(Math.Abs(_formMoveStartingPoint.X - this.Location.X) < 2 && Math.Abs(_formMoveStartingPoint.Y - this.Location.Y)<2)
            {
                
                // A click toggles only if the form moved less than 2 pixels on each axis since
                // mouse-down, so releasing after a drag does not expand or collapse it.
                _showButtons = !_showButtons;

                if(_showButtons)
                {
                    // Expanded shows the button grid at the size LocateButtons computed and swaps
                    // the button image. Collapsed shrinks the form back to the picture-button
                    // size, hiding the grid without removing anything.
                    this.Size = _formExpandedSize;
                    _pictureBoxButton.Image = Resources.bo_45x45;
                }
                else
                {
                    this.Size = _formColapsedSize;
                    _pictureBoxButton.Image = Resources.bn_45x45;
                    
                }
            }

        }

        /// <summary>
        /// Encapsulated add button method - compatible among threads
        /// </summary>
        /// <param name="button"></param>
        /// <param name="id"></param>
        public void AddButton(Control button, string id, int displayOrder, Button buttonObject)
        {
            
           
            // Names the control button_ plus the ID, the prefix that LoadSettings and
            // LocateButtons match, then adds it to the form and records it in _buttonItems. Off
            // the UI thread the whole step is posted, so the entry appears in _buttonItems only
            // once the UI thread has run it.
            if(this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)  (() => {
                    button.Name = "button_" + id;
                    this.Controls.Add(button);
                    ButtonControl cont = new ButtonControl();
                    cont.ControlObject = button;
                    cont.ButtonGUID = id;
                    cont.DisplayOrder = displayOrder;
                    cont.ButtonOject = buttonObject;
                    _buttonItems.Add(cont);
                }));
            }
            else
            {
                button.Name = "button_" + id;
                this.Controls.Add(button);
                ButtonControl cont = new ButtonControl();
                cont.ControlObject = button;
                cont.ButtonGUID = id;
                cont.DisplayOrder = displayOrder;
                cont.ButtonOject = buttonObject;
                _buttonItems.Add(cont);
            }


        }

        /// <summary>
        /// Event on alert check timer elapsed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _timerAlertCheck_Tick(object sender, EventArgs e)
        {
            // The tick goes through the same connection guard as the constructor's first poll.
            InvokeCheckForAlerts();
        }

        /// <summary>
        ///  Poll the database for incoming alerts
        /// </summary>
        private void InvokeCheckForAlerts()
        {
            // No query is made until a connection object exists and reports connected. Before
            // that, ticks pass without any effect.
            if(_databaseConnection != null)
            {
                if(_databaseConnection.IsConnected)
                {
                    CheckForAlerts();
                }
            }            
        }
        /// <summary>
        ///  Poll the database for incoming alerts
        /// </summary>
        private void CheckForAlerts()
        {
            //stop the timer
            _timerAlertCheck.Stop();

            // The alert timer was stopped just above and is started again after the try block,
            // even after an error, so a slow query cannot overlap the next tick.
            LogToDatabase("Checking for Alerts");
            bool found=false;

            //first set all current alert flags to false and see which are still alive
            foreach(ButtonReciever _currentButton in _alertRecievers)
            {
                // Mark and sweep: every open pop-up is marked dead here. Each request still
                // returned by the query marks its pop-up alive again, and those left dead are
                // disposed after the read.
                _currentButton.Flag = false;
            }
            
            //load alerts
            string alertButtonQuery = "";
            try
            {
                if(_userID != "")
                {
                        // With a user ID, the query reads open requests linked to this user or to
                        // this machine that are not marked as no response and not yet responded.
                        // It adds open requests sent to all computers or all users. The second
                        // part supplies an empty userResponse and responded as 0, and UNION drops
                        // rows identical in both.
                        alertButtonQuery ="SELECT DISTINCT requestID,title,icon,sound,playSound,enableAcknowledge,popupMessage,requiresAllUsersToRespond,displaySenderLocation,displaySenderName, locationRef,locationDescription,qcRequests.submittedByComputer,qcRequests.submittedByUser,submitted,buttonID,photo,qcRequestLinks.userResponse, displayName,ShowRespondButton, ShowCloseButton, border,OverRideDoNotDisturb,responded FROM qcRequests JOIN qcButton ON qcRequests.fkButtonID = qcButton.buttonID LEFT JOIN qcLocationLookup ON qcRequests.submittedByComputer = qcLocationLookup.ComputerName JOIN qcRequestLinks ON qcRequests.requestID = qcRequestLinks.FKrequestID AND (qcRequestLinks.FKUserID= '" + _databaseConnection.SqlSafe(_userID) + "' OR qcRequestLinks.computerName= '" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "') LEFT JOIN usrPhoto ON qcRequests.FKSubmittedUserID=usrPhoto.FKUserID AND usrPhoto.isActive=1 LEFT JOIN sysUser ON qcRequests.FKSubmittedUserID=sysUser.userID WHERE closed = 0 and qcButton.isActive = 1  AND (NoResponseGiven=0 OR noResponseGiven IS NULL) AND responded=0";
               
                    
                        alertButtonQuery += " UNION\r\n" +
                        "            SELECT DISTINCT requestID,title,icon,sound,playSound,enableAcknowledge,popupMessage,requiresAllUsersToRespond,displaySenderLocation,displaySenderName, locationRef,locationDescription,qcRequests.submittedByComputer,qcRequests.submittedByUser,submitted,buttonID,photo,'', displayName,ShowRespondButton, ShowCloseButton, border,OverRideDoNotDisturb, 0 AS responded\r\n" +
                        "            FROM qcRequests\r\n" +
                        "            JOIN qcButton ON qcRequests.fkButtonID = qcButton.buttonID\r\n" +
                        "            LEFT JOIN qcLocationLookup ON qcRequests.submittedByComputer = qcLocationLookup.ComputerName LEFT JOIN usrPhoto ON qcRequests.FKSubmittedUserID = usrPhoto.FKUserID AND usrPhoto.isActive = 1\r\n" +
                        "            LEFT JOIN sysUser ON qcRequests.FKSubmittedUserID = sysUser.userID\r\n" +
                        "            WHERE closed = 0 and qcButton.isActive = 1  AND (RecievedByAllComputers = 1 OR RecievedByAllUsers = 1)  "; 
                }
                else
                {
                    // Without a user ID, only requests linked to this machine, plus broadcast
                    // requests, are read, and no responded filter or column applies.
                    alertButtonQuery =" SELECT DISTINCT requestID,title,icon,sound,playSound,enableAcknowledge,popupMessage,requiresAllUsersToRespond,displaySenderLocation,displaySenderName, locationRef,locationDescription,qcRequests.submittedByComputer,qcRequests.submittedByUser,submitted,buttonID,photo,qcRequestLinks.userResponse, displayName,ShowRespondButton , ShowCloseButton , border,OverRideDoNotDisturb\r\n" +
					"            FROM qcRequests \r\n" +
					"            JOIN qcButton ON qcRequests.fkButtonID = qcButton.buttonID \r\n" +
					"            LEFT JOIN qcLocationLookup ON qcRequests.submittedByComputer = qcLocationLookup.ComputerName \r\n" +
					"            JOIN qcRequestLinks ON qcRequests.requestID = qcRequestLinks.FKrequestID AND qcRequestLinks.computerName= '" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' LEFT JOIN usrPhoto ON qcRequests.FKSubmittedUserID=usrPhoto.FKUserID AND usrPhoto.isActive=1 LEFT JOIN sysUser ON qcRequests.FKSubmittedUserID=sysUser.userID WHERE closed = 0 and qcButton.isActive = 1  AND (NoResponseGiven=0 OR noResponseGiven IS NULL)\r\n" +
					"            UNION\r\n" +
					"            SELECT DISTINCT requestID,title,icon,sound,playSound,enableAcknowledge,popupMessage,requiresAllUsersToRespond,displaySenderLocation,displaySenderName, locationRef,locationDescription,qcRequests.submittedByComputer,qcRequests.submittedByUser,submitted,buttonID,photo,'', displayName,ShowRespondButton, ShowCloseButton, border,OverRideDoNotDisturb\r\n" +
					"            FROM qcRequests\r\n" +
					"            JOIN qcButton ON qcRequests.fkButtonID = qcButton.buttonID\r\n" +
					"            LEFT JOIN qcLocationLookup ON qcRequests.submittedByComputer = qcLocationLookup.ComputerName LEFT JOIN usrPhoto ON qcRequests.FKSubmittedUserID = usrPhoto.FKUserID AND usrPhoto.isActive = 1\r\n" +
					"            LEFT JOIN sysUser ON qcRequests.FKSubmittedUserID = sysUser.userID\r\n" +
					"            WHERE closed = 0 and qcButton.isActive = 1  AND (RecievedByAllComputers = 1 OR RecievedByAllUsers = 1)";        
                }

                // In debug mode the full query text goes to log.txt on every poll.
                DebugLogError(alertButtonQuery);
                    
                //initialise key base item for connection state
                List<int> _removeAlertChecks;
                
                //try load data
                
                if(alertButtonQuery != "")
                {
                    //initialse required sql processors.
                    SqlConnection cn = new SqlConnection(_databaseConnection.ConnectionString);
                    SqlCommand command = new SqlCommand(alertButtonQuery,cn);        
                
                    //open connection
                    cn.Open();
                
                    //initialise high level data struct
                    SqlDataReader dr = command.ExecuteReader();
                    
                    //output results for each query string
                    while(dr.Read())
                    {
                        found=false;
                        //compare against existing active (incomming) alerts to see if they exist.
                        //if they do flag it as found by setting that flag to true
                        foreach(ButtonReciever _currentButton in _alertRecievers)
                        {
                            // Matching is by request ID. A request still open keeps its existing
                            // pop-up, which is marked alive and no longer new.
                            if(_currentButton.ID == dr[0].ToString())
                            {
                                found= true;
                                _currentButton.Flag = true;
                                _currentButton.flagNew = false;
                            }
                        }
                        
                        //if it hasnt been found then process the add using the database query
                        if(!found)
                        {
                            // A new pop-up is created only when Do Not Disturb is off or the
                            // request's button overrides it (column 22). A skipped request has no
                            // entry, so it is considered again on the next poll.
                            if(dr[22].ToString().ToLower() == "true" || !_doNotDisturb)
                            {
                                //se container for current settings
                                ButtonReciever _thisDisplayButton=new ButtonReciever();
                                // All pop-ups share the single sound output object held by the
                                // form.
                                _thisDisplayButton.Alarm = _alertSound;
                                //alive and accounted for
                                _thisDisplayButton.Flag = true;
                                _thisDisplayButton.ID = dr[0].ToString();
                                _thisDisplayButton.Title = dr[1].ToString();
                                // Message takes the link's userResponse, which is empty for
                                // broadcast rows because the second query part selects an empty
                                // string there.
                                _thisDisplayButton.Message = dr[17].ToString();
                                
                                //button icon
                                if(dr[2].ToString() != "")
                                {
                                    _thisDisplayButton.Icon       = (byte[])dr[2];
                                }
                                //button sound
                                if(dr[3].ToString() != "")
                                {
                                    _thisDisplayButton.Sound              = (byte[])dr[3];
                                }
                                //button sound flag
                                if(dr[4].ToString().ToLower() == "true")
                                {
                                    _thisDisplayButton.PlaySound   = true;
                                }
                                else
                                {
                                    _thisDisplayButton.PlaySound   = false;
                                }
                                
                                //require confirmation flag
                                if(dr[5].ToString().ToLower() == "true")
                                {
                                    _thisDisplayButton.EnableAcknowledge = true;
                                }
                                else
                                {
                                    _thisDisplayButton.EnableAcknowledge   = false;
                                }
                                
                                
                                //button popup message
                                _thisDisplayButton.PopUpMessage = dr[6].ToString();
                                
                                if(dr[7].ToString().ToLower() == "true")
                                {
                                    _thisDisplayButton.AllUsersToRespond = true;
                                }
                                else
                                {
                                    _thisDisplayButton.AllUsersToRespond   = false;
                                }
                                
                                //button display sender location
                                if(dr[8].ToString().ToLower()== "true")
                                {
                                    _thisDisplayButton.DisplaySenderLocation   = true;
                                }
                                else
                                {
                                    _thisDisplayButton.DisplaySenderLocation   = false;
                                }
                                
                                //button display sender name
                                if(dr[9].ToString().ToLower() == "true")
                                {
                                    _thisDisplayButton.DisplaySenderName   = true;
                                }
                                else
                                {
                                    _thisDisplayButton.DisplaySenderName   = false;
                                }

                                if(dr[19].ToString().ToLower()== "true")
                                {
                                    _thisDisplayButton.ShowRespondButton   = true;
                                }
                                else
                                {
                                    _thisDisplayButton.ShowRespondButton   = false;
                                }
                                if(dr[20].ToString().ToLower()== "true")
                                {
                                    _thisDisplayButton.ShowCloseButton   = true;
                                }
                                else
                                {
                                    _thisDisplayButton.ShowCloseButton   = false;
                                }
                                _thisDisplayButton.Border = dr[21].ToString();

                                _thisDisplayButton.Location = dr[10].ToString();
                                _thisDisplayButton.LocationDescription = dr[11].ToString();

                                _thisDisplayButton.SenderComputer = dr[12].ToString();
                                _thisDisplayButton.SenderName = dr[18].ToString();
                                // The display name from sysUser is preferred. When no user row
                                // matches, it falls back to the submittedByUser text stored on the
                                // request.
                                if(_thisDisplayButton.SenderName == "")
                                    _thisDisplayButton.SenderName = dr[13].ToString();
                                _thisDisplayButton.Submitted = dr[14].ToString();
                                _thisDisplayButton.ButtonID = dr[15].ToString();
                                
                                //process button icon
                                Image loadedCurrent =null;
                                // The icon tile is 60x60: the button icon scaled to 50x50 and
                                // drawn at (5,5), with the frame image drawn over it. Without a
                                // readable icon only the frame appears.
                                Bitmap workCurrent = new Bitmap(60,60);
                                
                                if(dr[2].ToString() != "")
                                {
                                    // Bytes that cannot be decoded as an image are caught, which
                                    // leaves the icon empty, so the tile shows just the frame.
                                    try
                                    {
                                        //use stream to lock any incomming streams from restricting access - and to limiting the use of codeblocks
                                        byte[] imgByteCurrent = (byte[])dr[2];
                                        
                                        MemoryStream _loadStreamCurrent = new MemoryStream();
                                        _loadStreamCurrent.Write(imgByteCurrent,0,imgByteCurrent.Length);
                                        loadedCurrent = new Bitmap(_loadStreamCurrent);
                                        _loadStreamCurrent.Dispose();
                                    }
                                    catch
                                    {
                                        //pass
                                    }
                                }
                                
                                using (Graphics g = Graphics.FromImage(workCurrent))
                                {
                                    if(loadedCurrent != null)
                                        g.DrawImage(ResizeImage(loadedCurrent,50,50),5,5);
                                    g.DrawImage(QC4.Properties.Resources.QuickCalPhotoFrame,0,0);
                                }
                                
                                _thisDisplayButton.ButtonImage = workCurrent;

                                // The photo tile is 120x120: the sender's photo at 115x115, offset
                                // by 5, under the same frame. No photo, or one that fails to
                                // decode, keeps the default no-photo image.
                                Image loaded = QC4.Properties.Resources.responseNoPhoto;
                                
                                //load sender photo                                
                                if(dr[16].ToString() != "")
                                {
                                    try
                                    {
                                        //use stream to lock any incomming streams from restricting access - and to limiting the use of codeblocks
                                        byte[] imgByte = (byte[])dr[16];
                                        
                                        MemoryStream _loadStream = new MemoryStream();
                                        _loadStream.Write(imgByte,0,imgByte.Length);

                                        loaded = new Bitmap(_loadStream);
                                        _loadStream.Dispose();

                                    }
                                    catch
                                    {
                                        //pass
                                    }
                                }

                                Bitmap work = new Bitmap(120,120);
                                using (Graphics g = Graphics.FromImage(work))
                                {
                                    g.DrawImage(ResizeImage(loaded,115,115),5,5);
                                    g.DrawImage(QC4.Properties.Resources.QuickCalPhotoFrame,0,0);
                                }
                                
                                _thisDisplayButton.Photo = work;

                                loaded = null;
                                work=null;

                                //load default system logo
                                _thisDisplayButton.Ico = QC4.Properties.Resources.LogoForm;

                                //set event to close button when triggered
                                _thisDisplayButton.ButtonClosed += new EventHandler<ButtonClosedArgs>(AlertClosed);

                                //flag a new alert has been added so the buttons are pushed in a lock order
                                _thisDisplayButton.flagNew = true;

                                //show button
                                _thisDisplayButton.Show();

                                //add button to  list
                                _alertRecievers.Add(_thisDisplayButton);
                            }
                        }
                        
                    }
                    
                    //close connection
                    cn.Close();
                    dr=null;
                    command.Dispose();
                }
                
                //process any removals in the current container
                _removeAlertChecks = new List<int>();
                
                //work out which alerts have gone
                foreach(ButtonReciever _currentButton in _alertRecievers)
                {
                    // Still unmarked means the request no longer came back: it was closed,
                    // answered, marked as no response, or no longer linked here. Its pop-up is
                    // disposed before its position is queued for removal.
                    if(_currentButton.Flag==false)
                    {                            
                        _currentButton.Dispose();
                        // Indices are gathered in list order before any removal and removed from the
                        // last back. An index outside the list is skipped by the bounds check below.
                        _removeAlertChecks.Add(this._alertRecievers.IndexOf(_currentButton));
                    }
                }
                
                //process removal from our button container list
                foreach(int _index in _removeAlertChecks.OrderByDescending(i => i))
                {
                    //check were in bounds
                    if(_index > -1 && _index < _alertRecievers.Count)
                    {
                        _alertRecievers.RemoveAt(_index);
                    }
                }
            }
            catch
            {                
            }
            
            _timerAlertCheck.Start();
        }

        /// <summary>
        /// On alert button closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AlertClosed(object sender, ButtonClosedArgs e)
        {
            //signal to server clild
            ButtonReciever myButton = e.Button;

            // Writes the outcome of a closed pop-up back to the database, then removes that pop-up
            // from the open list and disposes it.
            string closedQuery = "";
            
            //if it exists upload to service and close it
            if(myButton.ID != "")
            {
                //return to database

                if(myButton.AllUsersToRespond)
                {
                    //deactivate the current user
                    closedQuery = "UPDATE qcRequestLinks SET responded=1,respondedTimestamp=GETDATE(),respondedByUser='" + _databaseConnection.SqlSafe(System.Environment.UserName) + "',respondedByComputer='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' WHERE FKrequestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' AND FKuserID='" + _databaseConnection.SqlSafe(_userID) + "' ";
                    
                    // When every recipient must respond, only this user's link row is marked
                    // responded, together with the response text and the responder ID when
                    // present. The request itself closes only once none of its links still has
                    // responded=0.
                    if(myButton.Response != "")
                    {
                        closedQuery = closedQuery + "UPDATE qcRequestLinks SET userResponse='" + _databaseConnection.SqlSafe(myButton.Response) + "' WHERE FKrequestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' AND FKuserID='" + _databaseConnection.SqlSafe(_userID) + "'";
                    }
                    //update the user interacting with request for response validation
                    if(_userID != "")
                    {
                        closedQuery = closedQuery + "UPDATE qcRequestLinks SET FKrespondedByUserID='" + _databaseConnection.SqlSafe(_userID) + "' WHERE FKrequestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' AND FKuserID='" + _databaseConnection.SqlSafe(_userID) + "'";
                    }
                    
                    //nested query to make final response latch if no outstanding responses remaining
                    closedQuery = closedQuery + " SELECT requestLinkID FROM qcRequestLinks WHERE  FKrequestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"'  AND responded=0";
                    
                    // @@ROWCOUNT is the row count of the SELECT just before, that is, the links
                    // still awaiting a response. Zero closes the request and copies this response
                    // onto all of its links.
                    closedQuery +=" IF @@ROWCOUNT = 0 "; 
                    
                    closedQuery +=" BEGIN "; 
                    
                    closedQuery = closedQuery + "UPDATE qcRequests SET closed=1,closedTimestamp=GETDATE() WHERE requestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' ";
                    
                    
                    //update responses if simple
                    if(myButton.Response != "")
                    {
                        closedQuery = closedQuery + "UPDATE qcRequestLinks SET userResponse='" + _databaseConnection.SqlSafe(myButton.Response) + "' WHERE FKrequestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' ";
                    }
                    closedQuery +=" END";
                }
                else
                {
                    
                    // Otherwise one response ends the request for everyone. If the user responded,
                    // the request is closed and every link is marked responded. If the pop-up was
                    // dismissed without a response, only the links for this machine or user get
                    // noResponseGiven, which the alert queries then exclude.
                    closedQuery = "";
                    
                    //deactivate the entire request 
                    if(e.Responded)
                    {
                        //close it off
                        closedQuery = "UPDATE qcRequests SET closed=1,closedTimestamp=GETDATE() WHERE requestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' ";
                        
                        closedQuery = closedQuery + "UPDATE qcRequestLinks SET responded=1,respondedTimestamp=GETDATE(),respondedByUser='" + _databaseConnection.SqlSafe(System.Environment.UserName) + "',respondedByComputer='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' WHERE FKrequestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' ";
                    }
                    else
                    {
                        //register response is no response given
                        if(_userID != "")
                        {
                            closedQuery = closedQuery + "UPDATE qcRequestLinks SET noResponseGiven=1 WHERE FKrequestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' AND (ComputerName='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' OR FKUserID='" + _databaseConnection.SqlSafe(_userID) + "')";
                        }
                        else
                        {
                            closedQuery = closedQuery + "UPDATE qcRequestLinks SET noResponseGiven=1 WHERE FKrequestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' AND ComputerName='" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "'";
                        }
                        
                    }
                    
                    //update responses if simple
                    if(myButton.Response != "")
                    {
                        // The response text and, when known, the responding user are then written
                        // to every link of the request.
                        closedQuery = closedQuery + "UPDATE qcRequestLinks SET userResponse='" + _databaseConnection.SqlSafe(myButton.Response) + "' WHERE FKrequestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' ";
                    }
                    
                    //update the user interacting with request for response validation
                    if(_userID != "")
                    {
                        closedQuery = closedQuery + "UPDATE qcRequestLinks SET FKrespondedByUserID='" + _databaseConnection.SqlSafe(_userID) + "' WHERE FKrequestID='" +_databaseConnection.SqlSafe(myButton.ID)  +"' ";
                    }
                }
                
                //execute close query
                _databaseConnection.ExecuteNonQuery(closedQuery);
                
            }
            
            //set the button to be removed
            if(myButton != null)
            {
                // The pop-up is looked up by request ID, not by reference. If CheckForAlerts
                // already swept it, it is not found here and is not disposed a second time.
                int removeIndex = -1;
                int i=0;
                
                foreach(ButtonReciever item in _alertRecievers)
                {
                    // The closed pop-up is found among the pop-ups by its request ID.
                    if(item.ID == myButton.ID)
                    {
                        removeIndex = i;
                    }
                    
                    i++;
                }

                if(removeIndex>-1)
                {
                    //delete
                    _alertRecievers.RemoveAt(removeIndex);
                    //kill of the button context
                    myButton.Dispose();
                }
                
            }
        }

        /// <summary>
        /// Event on response collection timer elapsed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _timerCheckForAlertReponses_Tick(object sender, EventArgs e)
        {
            this.InvokeCheckForAlertResponses();
            
            _timerCheckForAlertReponses.Start();
        }

        /// <summary>
        /// Poll for alert responses
        /// </summary>
        private void InvokeCheckForAlertResponses()
        {
            //stop the timer
            _timerCheckForAlertReponses.Stop();
            
            // The response timer is stopped around this guard and the query, and started again
            // afterwards, so a slow query cannot overlap the next tick.
            if(_databaseConnection != null)
            {
                if(_databaseConnection.IsConnected)
                {
                    CheckForAlertResponses();
                }
            }
            
            _timerCheckForAlertReponses.Start();
        }

        /// <summary>
        /// Poll for alert responses
        /// </summary>
        private void CheckForAlertResponses()
        {
            // Shows one response window per answered link on requests that this machine and user
            // submitted, that are now closed and not yet reported. The same batch then marks those
            // requests and links as reported, so the next poll does not show them again. The
            // sender is matched on machine name and the bare user name without a domain.
            LogToDatabase("Checking for Alert Responses");

            //get the responses for all alerts that button/submitted
            try
            {
                /********** load alert responses **********/
                
                //alert responses query
                string response =" SELECT DISTINCT qcRequestLinks.userResponse,title,displayName,photo,locationRef,locationDescription,qcLocationLookup.computerName, icon FROM qcRequests JOIN qcRequestLinks ON qcRequests.requestID=qcRequestLinks.FKrequestID AND qcRequestLinks.responded=1\r\n" +
                    " JOIN qcButton ON qcRequests.FKButtonID=qcButton.buttonID AND qcButton.isActive=1\r\n" +
                    " JOIN sysUser ON qcRequestLinks.FKRespondedByUserID=sysUser.userID AND sysUser.isActive=1\r\n" +
                    " LEFT JOIN usrPhoto ON usrPhoto.FKUserID=qcRequestLinks.FKRespondedByUserID AND usrPhoto.isActive=1\r\n" +
                    " LEFT JOIN qcLocationLookup ON qcRequestLinks.respondedByComputer=qcLocationLookup.computerName\r\n" +
                    " WHERE qcRequests.closed=1 AND (qcRequests.informedUserOnClose IS NULL OR qcRequests.informedUserOnClose=0) AND (informedUser=0 OR informedUser IS NULL)\r\n" +
                    " AND qcRequests.submittedByComputer = '" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' AND qcRequests.submittedByUser = '" + _databaseConnection.SqlSafe(System.Environment.UserName) + "'";
                
                //mark them all as being dealt with.
                response = response + " UPDATE qcRequests SET informedUserOnClose=1 WHERE submittedByComputer = '" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' AND submittedByUser = '" + _databaseConnection.SqlSafe(System.Environment.UserName) + "' AND informedUserOnClose IS NULL AND closed = 1";
                
                //move onto next phase if all responses are in
                response = response + " UPDATE qcRequestLinks SET informedUser=1 WHERE submittedByComputer = '" + _databaseConnection.SqlSafe(System.Environment.MachineName) + "' AND submittedByUser = '" + _databaseConnection.SqlSafe(System.Environment.UserName) + "' AND (informedUser =0 OR informedUser IS NULL ) AND (responded =1 OR responded IS NULL)";

                SqlConnection cn = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand command = new SqlCommand(response,cn);
                                
                //open connection
                cn.Open();
                
                //initialise high level data struct
                SqlDataReader dr = command.ExecuteReader();
                
                //output results for each query string
                while(dr.Read())
                {                    
                    FormAlertResponse fms = new FormAlertResponse();
                    fms.ButtonTitle = dr[1].ToString();
                    fms.Message=dr[0].ToString();
                    fms.UserDisplayName=dr[2].ToString();
                    // The location text falls back from the location description, to the location
                    // reference, to the responder's computer name.
                    if(dr[5].ToString() != "")
                    {
                        fms.LocationText = dr[5].ToString();
                    }
                    else
                    {
                        if(dr[4].ToString() != "")
                        {
                            fms.LocationText = dr[4].ToString();
                        }
                        else
                        {
                            fms.LocationText=dr[6].ToString();
                        }
                    }
                    


                    Image loadedB =null;
                    // The icon tile is built as in CheckForAlerts, but it is assigned only when
                    // the icon decoded. Otherwise ButtonIcon is left unset.
                    Bitmap workB = new Bitmap(60,60);

                    if(dr[7].ToString() != "")
                    {
                        try
                        {
                            //use stream to lock any incomming streams from restricting access - and to limiting the use of codeblocks
                            byte[] imgByteB = (byte[])dr[7];
                            
                            MemoryStream _loadStreamB = new MemoryStream();
                            _loadStreamB.Write(imgByteB,0,imgByteB.Length);
                            loadedB = new Bitmap(_loadStreamB);
                            _loadStreamB.Dispose();
                            
                            using (Graphics g = Graphics.FromImage(workB))
                            {
                                g.DrawImage(ResizeImage(loadedB,50,50),5,5);
                                g.DrawImage(QC4.Properties.Resources.QuickCalPhotoFrame,0,0);
                            }
                        }
                        catch
                        {
                            //pass
                        }
                    }
                    
                    if(loadedB != null)
                    {
                        fms.ButtonIcon = workB;
                    }

                     // The no-photo image is set first and replaced by a framed 120x120 tile when
                     // the responder has a photo. A photo that fails to decode gives a framed
                     // no-photo tile instead.
                     Image loaded = QC4.Properties.Resources.responseNoPhoto;
                     fms.Photo = loaded;     
                    //load sender photo                                
                    if(dr[3].ToString() != "")
                    {
                        try
                        {
                            //use stream to lock any incoming streams from restricting access - and to limiting the use of codeblocks
                            byte[] imgByte = (byte[])dr[3];
                            MemoryStream _loadStream = new MemoryStream();
                            _loadStream.Write(imgByte,0,imgByte.Length);
                            loaded = new Bitmap(_loadStream);
                            _loadStream.Dispose();
                        }
                        catch
                        {
                            //pass
                        }
                        Bitmap work1 = new Bitmap(120,120);
                        using (Graphics g = Graphics.FromImage(work1))
                        {
                            g.DrawImage(ResizeImage(loaded,115,115),5,5);
                            g.DrawImage(QC4.Properties.Resources.QuickCalPhotoFrame,0,0);
                        }
                        
                        fms.Photo = work1;

                        loaded = null;
                        work1=null;
                    }
                    
                    //set response live
                    fms.Show();

                }
                
                //close connection
                cn.Close();
                dr=null;
                command.Dispose();
                
            }
            catch
            {
                // Any query or image error aborts the remaining rows of this poll and is logged
                // only when verbose logging is on.
                LogToDatabase("Response Rendering Issue");
            }

            //set timer
            _timerCheckForAlertReponses.Start();
            
        }

        private void _panelBottomLeft_Paint(object sender, PaintEventArgs e)
        {

        }
    }
    
}
