/*
 * These xUnit tests drive the running main form of the QC4 program through a shared AppFixture and
 * check both the form and the database rows it reads and writes. A typical test seeds qcButton,
 * link and request rows with Execute, then invokes a form method such as LoadSettings,
 * CheckForAlerts or CheckForAlertResponses by name through Run, and then asserts on the controls,
 * pop-ups or rows that result. There is no real input, so mouse events are raised by calling the
 * controls' protected OnMouse methods through reflection, and private fields are read with
 * AppFixture.Field. The tests in the "app" collection share one fixture, so state carries over
 * between them; that is why most tests call ClearCalls at both start and end, and why tests that
 * change the form's location or connection put them back. The first test instead starts a separate
 * process of QC4.exe under mono.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SQL;
using Xunit;

namespace QC4.Tests
{
    [Collection("app")]
    public class ProgramTests
    {
        private readonly AppFixture _app;
        public ProgramTests(AppFixture app) { _app = app; }

        /// <summary>
        /// Looks up the non-public instance method named "OnMouse" plus what, taking one
        /// MouseEventArgs, and invokes it with a click count of 1, so the control's handlers run as
        /// if the user had acted. The suffix must match an existing method, such as Down, Up,
        /// Click, Move or DoubleClick; otherwise GetMethod returns null and the Invoke call throws.
        /// </summary>
        private static void Mouse(Control control, string what, MouseButtons button, int x = 0, int y = 0)
        {
            control.GetType().GetMethod("OnMouse" + what, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(MouseEventArgs) }, null)
                .Invoke(control, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }

        /// <summary>
        /// Raises Down, Up and Click in that order at (0,0), the same sequence real input produces,
        /// so handlers that track press state see a plain click and not a drag.
        /// </summary>
        private static void Click(Control control, MouseButtons button = MouseButtons.Left)
        {
            Mouse(control, "Down", button);
            Mouse(control, "Up", button);
            Mouse(control, "Click", button);
        }

        /// <summary>
        /// Returns a copy made by ToList, so later reloads of the form's list do not change a
        /// snapshot a test is holding.
        /// </summary>
        private List<ButtonControl> Buttons { get { return _app.Ui(() => _app.Form._buttonItems.ToList()); } }

        private void ClickCallButton(string id, MouseButtons button = MouseButtons.Left)
        {
            // Single throws unless exactly one loaded call button has this GUID.
            _app.Ui(() => Click(_app.Form._buttonItems.Single(b => b.ButtonGUID == id).ControlObject, button));
        }

        private T OpenForm<T>() where T : Form
        {
            // Returns null when no visible form of type T is open, and throws if there is more
            // than one.
            return _app.Ui(() => Application.OpenForms.OfType<T>().SingleOrDefault(f => f.Visible));
        }

        /// <summary>
        /// Inserts one request row and a single link row that names the receiver through linkColumn
        /// (computerName or FKUserID). The column name is spliced into the SQL text, while the
        /// values go in as parameters. submittedBy fills submittedByComputer in both rows, and the
        /// new request ID is returned.
        /// </summary>
        private string AddRequest(string buttonID, string linkColumn, string linkValue, string submittedBy = "PC-B")
        {
            string id = Guid.NewGuid().ToString();
            _app.Execute("INSERT INTO qcRequests (requestID,FKButtonID,submittedByUser,submittedByComputer,FKSubmittedUserID) VALUES (@p0,@p1,'ann',@p2,@p3)", id, buttonID, submittedBy, _app.UserID);
            _app.Execute("INSERT INTO qcRequestLinks (FKrequestID," + linkColumn + ",submittedByUser,submittedByComputer) VALUES (@p0,@p1,'ann',@p2)", id, linkValue, submittedBy);
            return id;
        }

        /// <summary>A short WAV: a RIFF header and 4000 samples of 16-bit mono PCM.</summary>
        private static byte[] Wav()
        {
            // Sizes are consistent: 4000 samples at 2 bytes each make the 8000-byte data chunk,
            // and the RIFF size is 36 header bytes plus those 8000. The char arrays are ASCII, so
            // each char is written as one byte.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + 8000); writer.Write("WAVEfmt ".ToCharArray());
                // fmt chunk of 16 bytes: format 1 (PCM), 1 channel, 8000 Hz, byte rate 16000 (8000
                // Hz × 2 bytes), block align 2, 16 bits per sample.
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
                writer.Write("data".ToCharArray()); writer.Write(8000);
                // A sine wave of amplitude 8000 stays within the short range.
                for (int i = 0; i < 4000; i++) writer.Write((short)(Math.Sin(i * 0.3) * 8000));
                // Flush pushes the writer's buffered bytes into the stream before ToArray copies
                // them.
                writer.Flush();
                return stream.ToArray();
            }
        }

        private MenuItem TrayItem(string text)
        {
            // Reads the private notifyIcon and returns the context-menu item whose text matches
            // exactly, or null. Tests use this to see labels toggle, for example "Debug On"
            // becoming "Debug Off".
            return _app.Ui(() => ((NotifyIcon)AppFixture.Field(_app.Form, "notifyIcon")).ContextMenu.MenuItems.Cast<MenuItem>().SingleOrDefault(m => m.Text == text));
        }

        [Fact]
        public void StartUpWithoutConnectionIniLogsTheErrorAndCloses()
        {
            // Runs in an empty temp folder, so the program finds no connection ini there. The log
            // is still expected in the test's base directory.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
            // Deleting the old log makes the final assert see only this run's output.
            File.Delete(log);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QC4.exe") + "\"") { WorkingDirectory = folder, UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process program = Process.Start(start))
            {
                // Kills the process if it has not exited after 30 s, so a hung program does not
                // outlive the test, then fails the assert.
                bool exited = program.WaitForExit(30000);
                if (!exited) program.Kill();
                Assert.True(exited, "the program did not close");
            }
            Assert.Contains("INI Error", File.ReadAllText(log));
        }

        [Fact]
        public void ProgramConnectsWithItsOwnToken()
        {
            // _databaseConnection is a static field, so it is read through the type rather than
            // the instance.
            var db = (SQLUniversal)AppFixture.Field(typeof(QC4_MainForm), "_databaseConnection");
            Assert.True(db.IsConnected);
            Assert.Contains("Initial Catalog=QuickCall", db.ConnectionString);
            Assert.Equal(_app.UserID, AppFixture.Field(_app.Form, "_userID"));
        }

        [Fact]
        public void TrayMenuBuiltByPopulateContextMenuStaysAfterLoad()
        {
            // The fixture records the menu texts right after load, and both the order and the
            // labels must match.
            Assert.Equal(new[] { "Update Settings", "Debug On", "Do Not Disturb", "Close" }, _app.TrayMenuAfterLoad);
        }

        [Fact]
        public void ClosingAfterAMoveSavesThePositionAndWithoutAConnectionStillCloses()
        {
            // Moves the form and calls the closing handler directly. The setting is saved as
            // "x,y", so a start of (100,200) gives "107,203". It is read back through a separate
            // connection from SQLUniversalTests.
            Point start = _app.Ui(() => _app.Form.Location);
            var closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
            _app.Ui(() =>
            {
                _app.Form.Location = new Point(start.X + 7, start.Y + 3);
                AppFixture.Call(_app.Form, "QC4_MainForm_FormClosing", _app.Form, closing);
            });
            Assert.Equal((start.X + 7) + "," + (start.Y + 3), SQLUniversalTests.Connected().GetUserSettingValue("QCLocation", Environment.MachineName, AppFixture.UserName));

            // A server that was never reached leaves no connection object.
            var connection = typeof(QC4_MainForm).GetField("_databaseConnection", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // Swaps the static connection for null to model a server that was never reached, and
            // the handler must still return without throwing. The finally block restores both the
            // connection and the location for the later tests that share the fixture.
            object live = connection.GetValue(null);
            connection.SetValue(null, null);
            try { _app.Ui(() => AppFixture.Call(_app.Form, "QC4_MainForm_FormClosing", _app.Form, closing)); }
            finally
            {
                connection.SetValue(null, live);
                _app.Ui(() => _app.Form.Location = start);
            }
        }

        [Fact]
        public void VerboseLoggingWritesStartUpRowsAndDebugModeLogsTheButtonQuery()
        {
            // Depends on startup having already written a "Location loaded" row for this machine.
            Assert.NotEmpty(_app.Query("SELECT logEntry FROM qcLogging WHERE networkName=@p0 AND logEntry LIKE 'Location loaded%'", Environment.MachineName).Rows);
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
            File.Delete(log);
            // Clicking "Debug On" must rename the item to "Debug Off", because that is the text
            // used to find it afterwards; otherwise TrayItem returns null and PerformClick throws.
            // The "Update Settings" click in between reloads the buttons, so the button query is
            // written to log.txt.
            _app.Ui(() => TrayItem("Debug On").PerformClick());
            _app.Ui(() => TrayItem("Update Settings").PerformClick());
            _app.Ui(() => TrayItem("Debug Off").PerformClick());
            Assert.Contains("SELECT buttonID,title,icon", File.ReadAllText(log));
        }

        [Fact]
        public void SettingsLoadTheLinkedButtonsInDisplayOrderAndFollowTheDatabase()
        {
            _app.ClearCalls();
            // Display orders are 3, 1, 2, 4 and 0. "Elsewhere" is linked only to PC-B and must not
            // load, and "All" is flagged allComputers. Sorting the rest by order gives User,
            // Group, Computer, All.
            string computer = _app.AddButton("Computer", 3), user = _app.AddButton("User", 1), group = _app.AddButton("Group", 2);
            _app.AddButton("All", 4, "allComputers", 1);
            string elsewhere = _app.AddButton("Elsewhere", 0);
            _app.Execute("INSERT INTO qcButtonComputerLinks (FKButtonID,computerName) VALUES (@p0,@p1)", computer, Environment.MachineName);
            _app.Execute("INSERT INTO qcButtonComputerLinks (FKButtonID,computerName) VALUES (@p0,'PC-B')", elsewhere);
            _app.Execute("INSERT INTO qcButtonUserLinks (FKButtonID,FKUserID) VALUES (@p0,@p1)", user, _app.UserID);
            _app.Execute("INSERT INTO qcButtonGroupLinks (FKButtonID,FKGroupID) VALUES (@p0,@p1)", group, _app.GroupID);
            _app.Run("LoadSettings");
            Assert.Equal(new[] { "User", "Group", "Computer", "All" }, Buttons.Select(b => b.ButtonOject.Title));

            // Deactivating removes Computer, and pushing lastEdit a day ahead makes the reload
            // treat Group as edited. The count of 3 button_ controls shows the old controls were
            // removed rather than left beside new ones.
            _app.Execute("UPDATE qcButton SET isActive=0 WHERE buttonID=@p0", computer);
            _app.Execute("UPDATE qcButton SET title='Renamed', lastEdit=DATEADD(DAY,1,GETDATE()) WHERE buttonID=@p0", group);
            _app.Run("LoadSettings");
            Assert.Equal(new[] { "User", "Renamed", "All" }, Buttons.Select(b => b.ButtonOject.Title));
            Assert.Equal(3, _app.Ui(() => _app.Form.Controls.Cast<Control>().Count(c => c.Name.StartsWith("button_"))));

            // An edit and a removal in one pass take out their own two controls and no other.
            _app.Execute("UPDATE qcButton SET lastEdit=DATEADD(DAY,2,GETDATE()) WHERE title='All'");
            // A second lastEdit bump (two days) is needed so that All again looks newer than what
            // is loaded.
            _app.Execute("UPDATE qcButton SET isActive=0 WHERE buttonID=@p0", user);
            _app.Run("LoadSettings");
            Assert.Equal(new[] { "Renamed", "All" }, Buttons.Select(b => b.ButtonOject.Title));
            // Only the two fixed controls remain, plus one control per button named "button_" and
            // its GUID. Buttons[1] is All, whose ID was not kept in a variable.
            Assert.Equal(new[] { "_panelWorkspace", "_pictureBoxButton", "button_" + group, "button_" + Buttons[1].ButtonGUID }.OrderBy(n => n),
                _app.Ui(() => _app.Form.Controls.Cast<Control>().Select(c => c.Name).OrderBy(n => n).ToArray()));
            _app.ClearCalls();
            // Confirms that ClearCalls also leaves the form's button list empty.
            Assert.Empty(Buttons);
        }

        [Fact]
        public void RoundButtonClickOpensAndClosesThePanelAndDraggingMovesIt()
        {
            _app.ClearCalls();
            // Three buttons make the expanded panel larger than the collapsed 45×45 form.
            foreach (int order in new[] { 1, 2, 3 })
                _app.AddButton("B" + order, order, "allComputers", 1);
            _app.Run("LoadSettings");
            var round = (PictureBox)AppFixture.Field(_app.Form, "_pictureBoxButton");
            Size expanded = _app.Ui(() => (Size)AppFixture.Field(_app.Form, "_formExpandedSize"));
            Assert.True(expanded.Width > 45 && expanded.Height > 45);
            // The first click expands the form to _formExpandedSize and the second collapses it
            // back to 45×45.
            _app.Ui(() => Click(round));
            Assert.Equal(expanded, _app.Ui(() => _app.Form.Size));
            _app.Ui(() => Click(round));
            Assert.Equal(new Size(45, 45), _app.Ui(() => _app.Form.Size));

            Point before = _app.Ui(() => _app.Form.Location);
            // Down at (5,5) and Move to (25,15) give an offset of (20,10), which moves the form.
            // The Click that ends the drag must not toggle the panel, so the size stays 45×45.
            _app.Ui(() =>
            {
                Mouse(round, "Down", MouseButtons.Left, 5, 5);
                Mouse(round, "Move", MouseButtons.Left, 25, 15);
                Mouse(round, "Up", MouseButtons.Left, 25, 15);
                Mouse(round, "Click", MouseButtons.Left, 25, 15);
            });
            Assert.Equal(new Point(before.X + 20, before.Y + 10), _app.Ui(() => _app.Form.Location));
            Assert.Equal(new Size(45, 45), _app.Ui(() => _app.Form.Size));
            _app.ClearCalls();
        }

        [Fact]
        public void CallButtonWritesOneRequestAndOneLinkPerReceiver()
        {
            _app.ClearCalls();
            string help = _app.AddButton("Help", 1, "allComputers", 1);
            _app.Execute("INSERT INTO qcButtonRecComputerLinks (FKButtonID,computerName) VALUES (@p0,'PC-B')", help);
            _app.Execute("INSERT INTO qcButtonRecUserLinks (FKButtonID,FKUserID) VALUES (@p0,@p1)", help, _app.UserID);
            _app.Run("LoadSettings");
            // A right click must write nothing; only the left click that follows submits.
            ClickCallButton(help, MouseButtons.Right);
            Assert.Empty(_app.Query("SELECT * FROM qcRequests").Rows);

            ClickCallButton(help);
            var request = _app.Query("SELECT requestID, submittedByUser, submittedByComputer, FKSubmittedUserID, closed FROM qcRequests WHERE FKButtonID=@p0", help);
            Assert.Equal(1, request.Rows.Count);
            Assert.Equal(Environment.UserName, request.Rows[0][1]);
            Assert.Equal(Environment.MachineName, request.Rows[0][2]);
            Assert.Equal(_app.UserID, request.Rows[0][3]);
            Assert.Equal(false, request.Rows[0][4]);
            // In SQL Server, NULL sorts first in ascending order, so the user link (no
            // computerName) is row 0 and PC-B is row 1.
            var links = _app.Query("SELECT FKUserID, computerName, responded FROM qcRequestLinks WHERE FKrequestID=@p0 ORDER BY computerName", request.Rows[0][0]);
            Assert.Equal(2, links.Rows.Count);
            Assert.Equal(_app.UserID, links.Rows[0][0]);
            Assert.Equal("PC-B", links.Rows[1][1]);
            Assert.Equal(false, links.Rows[1][2]);

            // With the server gone, the click says that the request was not sent.
            Button button = Buttons.Single().ButtonOject;
            // Points the button at an unreachable host. The click is posted with BeginInvoke
            // rather than Ui because the message box is modal and would block. SpinUntil then
            // polls for up to 15 s for a form whose type name contains MessageBox. The live
            // connection is restored before the asserts, so a failure cannot leave the button on
            // the dead server.
            SQLUniversal live = button.DatabaseConnection;
            button.DatabaseConnection = new SQLUniversal { DBHostServer = "127.0.0.2", DBHostInstance = "QC", DBHostDatabase = "QuickCall" };
            button.DatabaseConnection.Connect(SQLUniversalTests.Token);
            _app.Form.BeginInvoke((MethodInvoker)(() => Click(Buttons.Single().ControlObject)));
            Form message = null;
            SpinWait.SpinUntil(() => (message = _app.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox")))) != null, 15000);
            button.DatabaseConnection = live;
            Assert.NotNull(message);
            Assert.Equal("Your request could not be submitted", AppFixture.Field(message, "msgbox_text"));
            _app.Ui(() => message.Close());
            // The failed attempt adds no row, so the request count is still 1.
            Assert.Equal(1, _app.Query("SELECT * FROM qcRequests").Rows.Count);
            _app.ClearCalls();
        }

        [Fact]
        public void CallButtonAsksForARequiredReplyAndAChoiceOfReceivers()
        {
            _app.ClearCalls();
            // The flag columns and their values line up in order: allComputers=1,
            // userInputRequired=1, the prompt "Which room?", RecieverSelection=1 and clickType=1.
            // The click is then raised as a DoubleClick.
            string ask = _app.AddButton("Ask", 1, "allComputers,userInputRequired,userInputPrompt,RecieverSelection,clickType", 1, 1, "Which room?", 1, 1);
            _app.Execute("INSERT INTO qcButtonRecComputerLinks (FKButtonID,computerName) VALUES (@p0,'PC-B')", ask);
            _app.Execute("INSERT INTO qcButtonRecUserLinks (FKButtonID,FKUserID) VALUES (@p0,@p1)", ask, _app.UserID);
            _app.Run("LoadSettings");
            _app.Ui(() => Mouse(_app.Form._buttonItems.Single().ControlObject, "DoubleClick", MouseButtons.Left));

            FormUserInputPrompt prompt = OpenForm<FormUserInputPrompt>();
            Assert.Equal("Which room?", prompt.PromptText);
            // OK with an empty reply leaves the prompt open and no receiver selection shown,
            // because a reply is required.
            _app.Ui(() => AppFixture.Press(prompt, "_buttonOK"));
            Assert.True(_app.Ui(() => prompt.Visible));
            Assert.Null(OpenForm<FormUserSelection>());
            _app.Ui(() =>
            {
                ((TextBox)AppFixture.Field(prompt, "_textResponse")).Text = "Room 4";
                AppFixture.Press(prompt, "_buttonOK");
            });

            // The selection lists the receiver computer and the user's display name. Checking only
            // the user yields a single link, for that user, carrying the reply.
            FormUserSelection selection = OpenForm<FormUserSelection>();
            Assert.Equal(new[] { "PC-B" }, selection.Computers);
            Assert.Equal(new[] { "Test User" }, selection.Users);
            _app.Ui(() =>
            {
                ((CheckedListBox)AppFixture.Field(selection, "_listUsers")).SetItemChecked(0, true);
                AppFixture.Press(selection, "_buttonOK");
            });
            var request = _app.Query("SELECT requestID, userResponse FROM qcRequests WHERE FKButtonID=@p0", ask);
            Assert.Equal("Room 4", request.Rows[0][1]);
            var links = _app.Query("SELECT FKUserID, userResponse FROM qcRequestLinks WHERE FKrequestID=@p0", request.Rows[0][0]);
            Assert.Equal(1, links.Rows.Count);
            Assert.Equal(_app.UserID, links.Rows[0][0]);
            Assert.Equal("Room 4", links.Rows[0][1]);
            _app.ClearCalls();
        }

        [Fact]
        public void OpenRequestShowsAPopUpAndRespondOrCloseAnswersIt()
        {
            _app.ClearCalls();
            // The button carries a popup message and the WAV as its sound. One request reaches
            // this machine by computer name and the other by user ID, and both must appear as
            // pop-ups.
            string help = _app.AddButton("Help", 1, "enableAcknowledge,border,popupMessage,playSound,sound", 1, "blue", "Please come", 1, Wav());
            string first = AddRequest(help, "computerName", Environment.MachineName);
            string second = AddRequest(help, "FKUserID", _app.UserID);
            _app.Run("CheckForAlerts");
            List<ButtonReciever> popUps = _app.PopUps;
            Assert.Equal(new[] { first, second }.OrderBy(i => i), popUps.Select(p => p.ID).OrderBy(i => i));
            ButtonReciever popUp = popUps.Single(p => p.ID == first);
            Assert.Equal("Test User", popUp.SenderName);
            Assert.Equal("Please come", popUp.PopUpMessage);
            Assert.True(_app.Ui(() => ((Form)AppFixture.Field(popUp, "_item")).Visible));

            // Responding opens a reply prompt. Submitting it marks the link as responded with the
            // text, the responding computer and user, and closes the request.
            _app.Ui(() => AppFixture.Call(popUp, "RespondButton_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            FormUserInputPrompt reply = OpenForm<FormUserInputPrompt>();
            _app.Ui(() =>
            {
                ((TextBox)AppFixture.Field(reply, "_textResponse")).Text = "On my way";
                AppFixture.Press(reply, "_buttonOK");
            });
            var link = _app.Query("SELECT responded, userResponse, respondedByComputer, FKRespondedByUserID FROM qcRequestLinks WHERE FKrequestID=@p0", first);
            Assert.Equal(new object[] { true, "On my way", Environment.MachineName, _app.UserID }, link.Rows[0].ItemArray);
            Assert.Equal(true, _app.Query("SELECT closed FROM qcRequests WHERE requestID=@p0", first).Rows[0][0]);

            ButtonReciever other = _app.PopUps.Single();
            // Closing without a reply sets noResponseGiven but leaves the request open, and the
            // next poll shows no pop-up for it.
            _app.Ui(() => AppFixture.Call(other, "CloseButton_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.Equal(true, _app.Query("SELECT noResponseGiven FROM qcRequestLinks WHERE FKrequestID=@p0", second).Rows[0][0]);
            Assert.Equal(false, _app.Query("SELECT closed FROM qcRequests WHERE requestID=@p0", second).Rows[0][0]);
            _app.Run("CheckForAlerts");
            Assert.Empty(_app.PopUps);
            // The pop-ups' sound plays a second after they show; the queue empties once it has played.
            Assert.True(SpinWait.SpinUntil(() => ((List<SoundItem>)AppFixture.Field(AppFixture.Field(_app.Form, "_alertSound"), "_sounds")).Count == 0, 5000));
            _app.ClearCalls();
        }

        [Fact]
        public void ClosingAPopUpRemovesItAtOnceAndLeavesTheCallButtons()
        {
            _app.ClearCalls();
            string help = _app.AddButton("Help", 1, "allComputers", 1);
            _app.Run("LoadSettings");
            // Settings are loaded first so that call buttons exist, letting the test check that
            // closing a pop-up leaves them in place.
            AddRequest(help, "computerName", Environment.MachineName);
            _app.Run("CheckForAlerts");
            ButtonReciever popUp = _app.PopUps.Single();
            _app.Ui(() => AppFixture.Call(popUp, "CloseButton_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.Empty(_app.PopUps);
            Assert.True(_app.Ui(() => ((Form)AppFixture.Field(popUp, "_item")).IsDisposed));
            Assert.Equal(new[] { help }, Buttons.Select(b => b.ButtonGUID));
            _app.ClearCalls();
        }

        [Fact]
        public void RequestClosedElsewhereDisappearsOnTheNextPoll()
        {
            _app.ClearCalls();
            string help = _app.AddButton("Help", 1);
            string request = AddRequest(help, "computerName", Environment.MachineName);
            _app.Run("CheckForAlerts");
            ButtonReciever popUp = _app.PopUps.Single();
            // A close made directly in the database must dispose the pop-up form on the next poll.
            _app.Execute("UPDATE qcRequests SET closed=1 WHERE requestID=@p0", request);
            _app.Run("CheckForAlerts");
            Assert.Empty(_app.PopUps);
            Assert.True(_app.Ui(() => ((Form)AppFixture.Field(popUp, "_item")).IsDisposed));

            // Two of three close in one poll; the one still open stays on screen, once.
            foreach (int i in new[] { 1, 2, 3 }) AddRequest(help, "computerName", Environment.MachineName);
            _app.Run("CheckForAlerts");
            List<ButtonReciever> three = _app.PopUps;
            // Closes every request except three[2]. The equality check requires exactly that same
            // instance to remain, once, and its form must not be disposed.
            _app.Execute("UPDATE qcRequests SET closed=1 WHERE requestID<>@p0", three[2].ID);
            _app.Run("CheckForAlerts");
            Assert.Equal(new[] { three[2] }, _app.PopUps);
            Assert.False(_app.Ui(() => ((Form)AppFixture.Field(three[2], "_item")).IsDisposed));
            _app.ClearCalls();
        }

        [Fact]
        public void DoNotDisturbHoldsBackPopUpsUnlessTheirButtonOverridesIt()
        {
            _app.ClearCalls();
            string plain = _app.AddButton("Plain", 1), urgent = _app.AddButton("Urgent", 2, "OverRideDoNotDisturb", 1);
            // Do Not Disturb swaps the tray icon. While it is on, only the button flagged
            // OverRideDoNotDisturb gets a pop-up.
            Icon standard = _app.Ui(() => ((NotifyIcon)AppFixture.Field(_app.Form, "notifyIcon")).Icon);
            _app.Ui(() => TrayItem("Do Not Disturb").PerformClick());
            Assert.NotSame(standard, _app.Ui(() => ((NotifyIcon)AppFixture.Field(_app.Form, "notifyIcon")).Icon));
            AddRequest(plain, "computerName", Environment.MachineName);
            AddRequest(urgent, "computerName", Environment.MachineName);
            _app.Run("CheckForAlerts");
            Assert.Equal(new[] { urgent }, _app.PopUps.Select(p => p.ButtonID));

            // Cancelling restores the "Do Not Disturb" label, and the next poll shows the
            // held-back request as well.
            _app.Ui(() => TrayItem("Cancel Do Not Disturb").PerformClick());
            Assert.NotNull(TrayItem("Do Not Disturb"));
            _app.Run("CheckForAlerts");
            Assert.Equal(new[] { plain, urgent }.OrderBy(i => i), _app.PopUps.Select(p => p.ButtonID).OrderBy(i => i));
            _app.ClearCalls();
        }

        [Fact]
        public void AnsweredRequestShowsOneResponseNoticeToItsSender()
        {
            _app.ClearCalls();
            string help = _app.AddButton("Help", 1);
            // The request is submitted from this machine to PC-B and then marked closed and
            // answered. The lookup row gives PC-B the location text the notice shows.
            string request = AddRequest(help, "computerName", "PC-B", Environment.MachineName);
            _app.Execute("UPDATE qcRequests SET closed=1, submittedByUser=@p1 WHERE requestID=@p0", request, Environment.UserName);
            _app.Execute("UPDATE qcRequestLinks SET responded=1, userResponse='Done', respondedByComputer='PC-B', FKRespondedByUserID=@p1, submittedByUser=@p2 WHERE FKrequestID=@p0", request, _app.UserID, Environment.UserName);
            _app.Execute("INSERT INTO qcLocationLookup (computerName,locationRef,locationDescription) VALUES ('PC-B','B1','Front desk')");
            Func<List<FormAlertResponse>> notices = () => _app.Ui(() => Application.OpenForms.OfType<FormAlertResponse>().ToList());
            // Other notice forms may already be open, so counts are compared against the number
            // present before the call.
            int before = notices().Count;
            _app.Run("CheckForAlertResponses");
            FormAlertResponse notice = notices().Except(new FormAlertResponse[0]).Last();
            Assert.Equal(before + 1, notices().Count);
            Assert.Equal(new[] { "Help", "Done", "Test User", "Front desk" }, _app.Ui(() => new[] { notice.ButtonTitle, notice.Message, notice.UserDisplayName, notice.LocationText }));
            Assert.Equal(true, _app.Query("SELECT informedUserOnClose FROM qcRequests WHERE requestID=@p0", request).Rows[0][0]);
            Assert.Equal(true, _app.Query("SELECT informedUser FROM qcRequestLinks WHERE FKrequestID=@p0", request).Rows[0][0]);
            // The informed flags set by the first pass must stop a second notice from appearing.
            _app.Run("CheckForAlertResponses");
            Assert.Equal(before + 1, notices().Count);
            // Removes the lookup row so later tests do not see it.
            _app.Execute("DELETE FROM qcLocationLookup WHERE computerName='PC-B'");
            _app.ClearCalls();
        }
    }
}
