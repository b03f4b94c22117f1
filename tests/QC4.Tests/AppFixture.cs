/*
 * Shared xunit fixture for the app collection. It finds the solution folder, starts the stub SQL
 * Server as a separate dotnet process on the shipped schema and waits for its first output line.
 * It then seeds one user, a group, the account link and site-wide client settings over SqlClient,
 * switches the current folder to a temp folder holding connection.ini, and runs the main form on
 * its own STA thread until its Load event fires. Tests then drive the form through Ui, which
 * marshals calls with Form.Invoke. They reach private members by reflection with Field and Call,
 * and seed or read tables with Execute, Query, AddButton and ClearCalls, each of which opens a
 * fresh connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using QC4;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QC4.Tests
{
    /// <summary>
    /// Test classes marked [Collection("app")] share one AppFixture, so the server and form start
    /// once and database rows carry over from test to test.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// Starts the database stand-in with the shipped schema and the program's main form on a UI
    /// thread of its own, from a folder holding the shipped connection.ini.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public static readonly string UserName = Environment.UserDomainName + "\\" + Environment.UserName;
        public const string ConnectionString = "Data Source=127.0.0.1\\QC; Initial Catalog=QuickCall; User ID=test;Password=test; Connection Timeout=5";
        public readonly string Root;
        public readonly string WorkFolder;
        public readonly string UserID = Guid.NewGuid().ToString();
        public readonly string GroupID = Guid.NewGuid().ToString();
        public QC4_MainForm Form;
        public List<string> TrayMenuAfterLoad;
        private readonly Process _server;

        public AppFixture()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "QC4.sln"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            WorkFolder = Path.Combine(Path.GetTempPath(), "qc4-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkFolder);
            string server = Directory.GetFiles(Path.Combine(Root, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTime).First();
            _server = Process.Start(new ProcessStartInfo("dotnet", "\"" + server + "\" --data \"" + Path.Combine(WorkFolder, "data")
                + "\" --schema \"" + Path.Combine(Root, "003_QC4", "schema.sql") + "\" --port 0")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine gives null if the process exits before printing anything, so the fallback
            // text becomes the assertion's failure message.
            Assert.StartsWith("listening", _server.StandardOutput.ReadLine() ?? "the database stand-in did not start");

            // The site's own data: this user, a group they belong to, and the client settings.
            string typeID = Guid.NewGuid().ToString();
            Execute("INSERT INTO sysAccountTypes (accountTypeID,typeShort) VALUES (@p0,'AD')", typeID);
            Execute("INSERT INTO sysUser (userID,displayName) VALUES (@p0,'Test User')", UserID);
            Execute("INSERT INTO usrAccountLink (fkUserID,FKaccountTypeID,username) VALUES (@p0,@p1,@p2)", UserID, typeID, UserName);
            Execute("INSERT INTO sysGroup (groupID,groupName) VALUES (@p0,'Reception')", GroupID);
            Execute("INSERT INTO usrGroupMembership (FKgroupID,FKUserID) VALUES (@p0,@p1)", GroupID, UserID);
            foreach (string setting in new[] { "QC_QCClientEnableVerboseLogging", "QC_AllowClientDebugMode", "QC_AllowDoNotDisturb", "QC_AllowClientClose", "EnableWorkstationAutoSignIn" })
                Execute("INSERT INTO softwareSettings (item,value,hostName) VALUES (@p0,'1','')", setting);
            foreach (string setting in new[] { "QC_AlertCheckInterval", "QC_AlertResponseCheckInterval" })
                Execute("INSERT INTO softwareSettings (item,value,hostName) VALUES (@p0,'600000','')", setting);

            File.Copy(Path.Combine(Root, "003_QC4", "connection.ini"), Path.Combine(WorkFolder, "connection.ini"));
            // Set before the form is built, since the program and SQLUniversalTests.Connected both
            // read connection.ini from the current folder.
            Environment.CurrentDirectory = WorkFolder;
            var loaded = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                Form = new QC4_MainForm();
                Form.Load += (s, e) =>
                {
                    // Captured inside Load, before any test runs, so tests see the tray menu as it
                    // stood right after loading. Field reads the private notifyIcon.
                    TrayMenuAfterLoad = ((NotifyIcon)Field(Form, "notifyIcon")).ContextMenu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToList();
                    loaded.Set();
                };
                Application.Run(Form);
            });
            // WinForms needs an STA thread. As a background thread, it does not keep the test
            // process alive once the run ends.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // The constructor blocks until Load has run, for up to 60 seconds.
            Assert.True(loaded.WaitOne(TimeSpan.FromSeconds(60)), "the main form did not load");
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited.
            try { _server.Kill(); } catch (InvalidOperationException) { }
        }

        public void Ui(Action action) { Form.Invoke(action); }
        /// <summary>
        /// Invoke runs func synchronously on the UI thread and returns its boxed result; an
        /// exception thrown there reaches the caller.
        /// </summary>
        public T Ui<T>(Func<T> func) { return (T)Form.Invoke(func); }

        public static object Field(object target, string name)
        {
            // A Type as target selects its static fields. An unknown name makes GetField return
            // null, so GetValue throws NullReferenceException.
            Type type = target as Type ?? target.GetType();
            return type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .GetValue(target is Type ? null : target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // Only the runtime type's methods are searched, with no argument types given, so an
            // overloaded name throws AmbiguousMatchException.
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        public static void Press(Form form, string button)
        {
            ((System.Windows.Forms.Button)Field(form, button)).PerformClick();
        }

        /// <summary>Runs one of the form's own steps on its UI thread.</summary>
        public void Run(string method) { Ui(() => { Call(Form, method); }); }

        public static SqlCommand Command(SqlConnection connection, string sql, object[] values)
        {
            var command = new SqlCommand(sql, connection);
            // Values bind by position: values[0] is @p0 and values[1] is @p1, with each type
            // inferred by AddWithValue.
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        public void Execute(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                Command(connection, sql, values).ExecuteNonQuery();
            }
        }

        public DataTable Query(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                var table = new DataTable();
                // Load reads every row before the using block disposes the connection.
                table.Load(Command(connection, sql, values).ExecuteReader());
                return table;
            }
        }

        public static byte[] Png()
        {
            using (var bitmap = new Bitmap(20, 20))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A call button as the site sets it up; extra columns and values go to the same insert.
        /// </summary>
        public string AddButton(string title, int displayOrder, string columns = "", params object[] values)
        {
            string id = Guid.NewGuid().ToString();
            var all = new List<object> { id, title, displayOrder, Png() };
            all.AddRange(values);
            // For columns "colour,sound" and two values, names is ",colour,sound" and parameters
            // is ",@p4,@p5", numbered after the four fixed values. Columns and values must
            // therefore pair up one to one.
            string names = string.Concat(columns.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c => "," + c));
            string parameters = string.Concat(Enumerable.Range(4, values.Length).Select(i => ",@p" + i));
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                var command = Command(connection, "INSERT INTO qcButton (buttonID,title,displayOrder,icon" + names + ") VALUES (@p0,@p1,@p2,@p3" + parameters + ")", all.ToArray());
                command.Parameters["@p3"].SqlDbType = SqlDbType.VarBinary;
                command.ExecuteNonQuery();
            }
            return id;
        }

        /// <summary>Removes every button, link and request, then lets the form catch up.</summary>
        public void ClearCalls()
        {
            foreach (string table in new[] { "qcButton", "qcButtonComputerLinks", "qcButtonUserLinks", "qcButtonGroupLinks", "qcButtonRecComputerLinks",
                "qcButtonRecUserLinks", "qcButtonRecGroupLinks", "qcRequests", "qcRequestLinks" })
                Execute("DELETE FROM " + table);
            // Runs the form's own reload and alert check on the UI thread, so it catches up with
            // the now empty tables.
            Run("LoadSettings");
            Run("CheckForAlerts");
        }

        /// <summary>
        /// Copies the private list on the UI thread, so tests get a snapshot that later alert
        /// checks don't change.
        /// </summary>
        public List<ButtonReciever> PopUps { get { return Ui(() => ((List<ButtonReciever>)Field(Form, "_alertRecievers")).ToList()); } }
    }
}
