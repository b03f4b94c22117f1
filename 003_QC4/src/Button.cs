/*
 * Builds one clickable tile from stored button settings. When the user triggers the tile, it
 * records a request row in the database and then links that request to each recipient. Show draws
 * a 50x50 bitmap, attaches a click or double-click handler according to MouseAction, and hands the
 * panel to QC4_MainForm through AddButton. A triggering click runs up to three stages in order: an
 * optional input prompt, an optional receiver-selection form, then SubmitRequest. The prompt and
 * the selection form are shown modelessly, so each next stage starts from their FormClosing
 * handlers, and the reply and chosen names wait in fields until the submit. Show needs a non-null
 * Icon and a Parent that is a QC4_MainForm; a click needs DatabaseConnection.
 */
namespace QC4
{
    using SQL;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Forms;

    public class Button
    {
        #region [Properties]
        /// <summary>
        /// Filled when the receiver-selection form closes. SubmitRequest turns each display name
        /// back into user IDs through sysUser, so a name shared by several users links all of them
        /// and a name matching nobody links no one.
        /// </summary>
        public List<string> SelectedUserDisplayNames { get; set; }
        /// <summary>
        /// Computer names picked in the selection form; when RecieverSelection is true, each one
        /// becomes one link row with ComputerName set.
        /// </summary>
        public List<string> SelectedComputers { get; set; }
        /// <summary>
        /// Re-applies X and Y to the panel after they change. Before Show has created the panel it
        /// does nothing, and Show itself reads X and Y when it builds the panel.
        /// </summary>
        public void ButtonMoveToXY()
        {
            if (_button != null)
            {
                _button.Location = new System.Drawing.Point(X, Y);
            }
        }
        /// <summary>
        /// Write-only pass-through to the panel position that leaves X and Y untouched, so a later
        /// ButtonMoveToXY or Show moves the panel back to X,Y. Values written before Show are
        /// dropped.
        /// </summary>
        public System.Drawing.Point Location
        {
            set
            {
                if (_button != null)
                {
                    _button.Location = value;
                }
            }
        }
        public string LastEdit { get; set; }
        public string UserID { get; set; }
        public string ButtonID { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Encoded image bytes. Show decodes them with Image.FromStream, so they must be non-null
        /// and decodable, or Show throws before the panel reaches the main form.
        /// </summary>
        public byte[] Icon { get; set; }
        public byte[] Sound { get; set; }
        public bool SoundEnabled { get; set; }
        public bool RequiresConfirmation { get; set; }
        /// <summary>
        /// Values 0 and 1 react to the left button, and 2 and 3 to the right. Values 1 and 3 listen
        /// for double clicks, 0 and 2 for single clicks. Any other value attaches a single-click
        /// handler that never starts a request.
        /// </summary>
        public int MouseAction { get; set; }
        public bool RequiresAcknowledge { get; set; }
        public int DisplayOrder { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public Control Parent { get; set; }
        /// <summary>
        /// User IDs written straight into FKUserID when RecieverSelection is false. On that path
        /// SubmitRequest enumerates this list and SendToComputers directly, so both must be
        /// non-null.
        /// </summary>
        public List<string> SendToUsers { get; set; }
        public List<string> SendToComputers { get; set; }
        public SQLUniversal DatabaseConnection { get; set; }
        /// <summary>
        /// When true, the success message appears only after the link batch succeeds, or when there
        /// were no recipients to link.
        /// </summary>
        public bool ConfirmSubmitted { get; set; }
        public bool UserInputRequired { get; set; }
        public bool UserInputAllowBlank { get; set; }
        public string UserInputPrompt { get; set; }
        /// <summary>
        /// When true, recipients come from the selection form instead of SendToUsers and
        /// SendToComputers.
        /// </summary>
        public bool RecieverSelection { get; set; }
        /// <summary>
        /// ButtonSize keeps its default of 0x0 until set, and Show copies it to the panel, so an
        /// unset size gives a zero-sized panel.
        /// </summary>
        public Button() { X = 0; Y = 0; }
        public System.Drawing.Size ButtonSize { get; set; }
        #endregion
        #region [Public Methods]
        /// <summary>
        /// Displays the button for use
        /// </summary>
        public void Show()
        {
            // A new panel is made on each call, so calling Show twice hands a second panel to the
            // main form. _button then refers to the newest panel, and the move members act on that
            // one only.
            _button = new Panel();
            // Formats the button find and how it will be displayed
            _button.Location = new System.Drawing.Point(X, Y);
            // The stream lives only for this block. The decoded image and its thumbnail are
            // disposed inside it, and only the composed bitmap outlives it as the panel
            // background.
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(this.Icon, 0, this.Icon.Length);
                // The tile is always composed at 50x50. The blank background is drawn first and
                // the icon on top of it in the same square, so transparent parts of the icon show
                // the background. The panel later stretches this bitmap to ButtonSize.
                var bmp = new System.Drawing.Bitmap(50, 50);
                var imgRectangle = new System.Drawing.Rectangle(System.Drawing.Point.Empty, bmp.Size);
                using (var graphics = System.Drawing.Graphics.FromImage(bmp))
                {
                    graphics.DrawImage(QC4.Properties.Resources.QuickCallButtonBackground_BackgroundBlank, 0, 0, 50, 50);
                    // GetThumbnailImage needs an abort callback; this one returns false and so
                    // never aborts. The thumbnail is forced to exactly 50x50, ignoring the icon's
                    // aspect ratio.
                    using (var image = System.Drawing.Image.FromStream(ms, true))
                    using (var thumbnail = image.GetThumbnailImage(50, 50, new System.Drawing.Image.GetThumbnailImageAbort(delegate { return false; }), IntPtr.Zero))
                    {
                        graphics.DrawImage(thumbnail, imgRectangle);
                    }
                }
                _button.BackgroundImage = bmp;
            }
            _button.BackgroundImageLayout = ImageLayout.Stretch;
            _button.Cursor = Cursors.Hand;
            _button.Size = new System.Drawing.Size(this.ButtonSize.Width, this.ButtonSize.Height);
            // Mouse actions 1 and 3 are the double click actions
            if (this.MouseAction == 1 || this.MouseAction == 3)
            {
                // The same handler serves both events and re-checks MouseAction against the
                // pressed button. With action 1, for example, a right double click does nothing.
                _button.MouseDoubleClick += new MouseEventHandler(_button_MouseClick);
            }
            else
            {
                _button.MouseClick += new MouseEventHandler(_button_MouseClick);
            }
            // Adds the tool tip control
            ToolTip toolTip1 = new ToolTip();
            // A new ToolTip is made on each Show so the title appears on hover. The cast of Parent
            // that follows throws unless Parent is a QC4_MainForm.
            toolTip1.SetToolTip(_button, this.Title);
            // Sends the button back to qc4 main and provides the button control to add the button to the interface
            ((QC4_MainForm)this.Parent).AddButton(_button, this.ButtonID, this.DisplayOrder, this);
        }
        #endregion
        #region [Private Methods]
        /// <summary>
        /// Handles the mouse click from the button
        /// Once a option is selected in the inital event handing the button click will take the proper course
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _button_MouseClick(object sender, MouseEventArgs e)
        {
            // A request starts only when MouseAction and the mouse button agree. For example,
            // action 2 with a left click sets nothing and returns. The stages after a modeless
            // form continue in that form's FormClosing handler, not here.
            bool firesEvent = false;
            //Checks the mouse setting/action selected by the user to determine event fires
            if (this.MouseAction == 0 || this.MouseAction == 1) 
            {
                if (e.Button == MouseButtons.Left) firesEvent = true;
            }
            if (this.MouseAction == 2 || this.MouseAction == 3)
            {
                if (e.Button == MouseButtons.Right) firesEvent = true;
            }
            if (firesEvent)
            {
                // Checks if user input is required
                if (this.UserInputRequired)
                {
                    // Shown modelessly, so this handler returns at once. Res_FormClosing picks up
                    // the reply and continues the flow.
                    FormUserInputPrompt frmReply = new FormUserInputPrompt();
                    frmReply.AllowBlankResponse = UserInputAllowBlank;
                    frmReply.PromptText = this.UserInputPrompt;
                    frmReply.FormClosing += new FormClosingEventHandler(Res_FormClosing);
                    frmReply.Show();
                }
                else
                {
                    // Checks if receiver selection is required
                    if (this.RecieverSelection)
                    {
                        LoadRecieverSelection();
                    }
                    else
                    {
                        SubmitRequest();
                    }
                }
            }
        }

        private void LoadRecieverSelection()
        {
            // Gets the computer names for those that the admin has linked to this button
            List<string> rtComputers = new List<string>();
            List<string> rtUsers = new List<string>();
            // Computer names come straight from the link table, sorted so that the selection form
            // lists them alphabetically.
            string sql = "SELECT computerName FROM qcButtonRecComputerLinks WHERE FKButtonID=@buttonID ORDER BY computerName";
            System.Data.SqlClient.SqlConnection conn1 = new System.Data.SqlClient.SqlConnection(this.DatabaseConnection.ConnectionString);
            System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(sql, conn1);
            myCommand.Parameters.AddWithValue("@buttonID", this.ButtonID ?? "");
            conn1.Open();
            System.Data.SqlClient.SqlDataReader myReader;
            myReader = myCommand.ExecuteReader();
            while (myReader.Read())
            {
                rtComputers.Add(myReader[0].ToString());
            }
            myReader.Close();
            conn1.Close();
            myCommand.Dispose();
            // Gets the user names for those that the admin has linked to this button
            sql = @"SELECT displayName FROM qcButtonRecUserLinks 
JOIN sysUser ON qcButtonRecUserLinks.FKUserID = sysUser.userID
WHERE FKButtonID = @buttonID
UNION
SELECT displayName FROM qcButtonRecGroupLinks
JOIN usrGroupMembership ON qcButtonRecGroupLinks.FKGroupID = usrGroupMembership.FKgroupID
JOIN sysUser ON usrGroupMembership.FKUserID = sysUser.userID
 WHERE FKButtonID = @buttonID
 ORDER BY displayName";
            // UNION merges users linked one by one with members of linked groups and drops
            // duplicate display names, so a user linked both ways appears once. The ORDER BY sorts
            // the combined result.
            conn1 = new System.Data.SqlClient.SqlConnection(this.DatabaseConnection.ConnectionString);
            myCommand = new System.Data.SqlClient.SqlCommand(sql, conn1);
            myCommand.Parameters.AddWithValue("@buttonID", this.ButtonID ?? "");
            conn1.Open();
            myReader = myCommand.ExecuteReader();
            while (myReader.Read())
            {   
                // Users are collected by display name, not ID. Two users sharing a display name
                // appear as one entry and are both linked if it is chosen.
                rtUsers.Add(myReader[0].ToString());
            }
            myReader.Close();
            conn1.Close();
            myCommand.Dispose();
            // Shows the selection screen, pushing the user and computer names to it
            FormUserSelection frmSelection = new FormUserSelection();
            // Shown modelessly; nothing is submitted until the form closes.
            frmSelection.Computers = rtComputers;
            frmSelection.Users = rtUsers;
            frmSelection.FormClosing += new FormClosingEventHandler(Frm_FormClosing);
            frmSelection.Show();
        }
        /// <summary>
        /// Handles the final steps for when the user selection file is closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Frm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The selections are copied even when the form is cancelled, replacing any earlier
            // choice; only a close that is not cancelled submits.
            FormUserSelection frm = (FormUserSelection)sender;
            // Passes the users and computers selected from the form into the holding variables
            this.SelectedComputers = frm.SelectedComputers;
            this.SelectedUserDisplayNames = frm.SelectedUsers;
            // Closes the selection form and continues with the submit request
            if (!frm.IsCancelled)
            {
                SubmitRequest();
            }
        }
        /// <summary>
        /// Handles the closing of the user input prompt.
        /// Stores the response and continues with the receiver selection or the submit request.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Res_FormClosing(object sender, FormClosingEventArgs e)
        {
            FormUserInputPrompt frm = (FormUserInputPrompt)sender;
            // The reply is kept in a field because SubmitRequest runs later, possibly only after
            // the receiver-selection form has closed.
            _userResponse = frm.Response;
            if (!frm.IsCancelled)
            {
                if (this.RecieverSelection)
                {
                    LoadRecieverSelection();
                }
                else
                {
                    SubmitRequest();
                }
            }
        }
        /// <summary>
        /// Works in two steps. First, one insert into qcRequests returns the generated requestID.
        /// Second, one batched command inserts a qcRequestLinks row per recipient. The second step
        /// runs only when the first produced an ID, so a failed first insert shows one error
        /// message and stops.
        /// </summary>
        private void SubmitRequest()
        {
            bool doSubmit = true;
            
            if (RequiresConfirmation)
            {
                // Asks the user if they are sure they want to submit the request
                if (MessageBox.Show("You are about to submit a " + this.Title + " request, are you sure?", "Confirmation Required", MessageBoxButtons.YesNo) == DialogResult.Yes)
                { doSubmit = true; }
                else { doSubmit = false; }
            }
            if (doSubmit) 
            {
                // Submits the request and pulls out the new ID
                string newID = "";
                // OUTPUT INTO a table variable captures the UNIQUEIDENTIFIER generated by the
                // insert, and the trailing SELECT returns it as the result row, which is read into
                // newID as a string.
                string sql = "DECLARE @NewID TABLE (requestID UNIQUEIDENTIFIER) ";
                sql = sql + "INSERT INTO qcRequests (submittedByUser,submittedByComputer,FKButtonID,userResponse,fksubmittedUserID) OUTPUT inserted.requestID INTO @NewID VALUES (";
                sql = sql + "@submittedByUser,@submittedByComputer,@buttonID,@userResponse,@userID)";
                sql = sql + " SELECT requestID FROM @NewID";
                // Any failure in this block leaves newID empty, which skips the link step below.
                try
                {
                    System.Data.SqlClient.SqlConnection conn1 = new System.Data.SqlClient.SqlConnection(this.DatabaseConnection.ConnectionString);
                    System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(sql, conn1);
                    myCommand.Parameters.AddWithValue("@submittedByUser", System.Environment.UserName ?? "");
                    myCommand.Parameters.AddWithValue("@submittedByComputer", System.Environment.MachineName ?? "");
                    myCommand.Parameters.AddWithValue("@buttonID", this.ButtonID ?? "");
                    myCommand.Parameters.AddWithValue("@userResponse", _userResponse ?? "");
                    myCommand.Parameters.AddWithValue("@userID", this.UserID ?? "");
                    conn1.Open();
                    System.Data.SqlClient.SqlDataReader myReader;
                    myReader = myCommand.ExecuteReader();
                    // The final SELECT returns one row per inserted request; a single VALUES
                    // insert gives one row, so newID holds that ID.
                    while (myReader.Read())
                    {
                        newID = myReader[0].ToString();
                    }
                    conn1.Close();
                    myCommand.Dispose();
                    myReader.Close();
                }
                catch { MessageBox.Show("Your request could not be submitted"); }
                if (newID != "")
                {
                    // Inserts the request by pulling out the newID from the previous query
                    sql = "";
                    // index numbers the per-recipient parameters across both loops so that no name
                    // repeats within the batch. For example, two users and one computer give
                    // @item0 and @item1 for the users and @item2 for the computer.
                    int index = 0;
                    // The shared parameters are added once and referenced by every INSERT in the
                    // batch; CommandText and Connection are set only when the batch runs.
                    System.Data.SqlClient.SqlCommand linkCommand = new System.Data.SqlClient.SqlCommand();
                    linkCommand.Parameters.AddWithValue("@requestID", newID);
                    linkCommand.Parameters.AddWithValue("@submittedByUser", System.Environment.UserName ?? "");
                    linkCommand.Parameters.AddWithValue("@submittedByComputer", System.Environment.MachineName ?? "");
                    linkCommand.Parameters.AddWithValue("@userResponse", _userResponse ?? "");
                    if (!this.RecieverSelection)
                    {
                        foreach (string userID in this.SendToUsers)
                        {
                            sql = sql + "INSERT INTO qcRequestLinks (FKRequestID,FKUserID,submittedByUser,submittedByComputer,userResponse) VALUES (";
                            sql = sql + "@requestID,@item" + index + ",@submittedByUser,@submittedByComputer,@userResponse) ";
                            linkCommand.Parameters.AddWithValue("@item" + index, userID ?? "");
                            index++;
                        }
                        foreach (string computerName in this.SendToComputers)
                        {
                            sql = sql + "INSERT INTO qcRequestLinks (FKRequestID,ComputerName,submittedByUser,submittedByComputer,userResponse) VALUES (";
                            sql = sql + "@requestID,@item" + index + ",@submittedByUser,@submittedByComputer,@userResponse) ";
                            linkCommand.Parameters.AddWithValue("@item" + index, computerName ?? "");
                            index++;
                        }
                    }
                    else
                    {
                        // Either selection list may be null when the selection form returned none,
                        // and that list is then skipped. Each user INSERT ... SELECT adds as many
                        // rows as sysUser has users with that display name.
                        if (this.SelectedUserDisplayNames != null)
                        {
                            foreach (string userName in this.SelectedUserDisplayNames)
                            {
                                sql = sql + "INSERT INTO qcRequestLinks (FKRequestID,FKUserID,submittedByUser,submittedByComputer,userResponse) SELECT  ";
                                sql = sql + "@requestID,userID,@submittedByUser,@submittedByComputer,@userResponse FROM sysUser WHERE displayName = @item" + index + " ";
                                linkCommand.Parameters.AddWithValue("@item" + index, userName ?? "");
                                index++;
                            }
                        }
                        if (this.SelectedComputers != null)
                        {
                            foreach (string computerName in this.SelectedComputers)
                            {
                                sql = sql + "INSERT INTO qcRequestLinks (FKRequestID,ComputerName,submittedByUser,submittedByComputer,userResponse) VALUES (";
                                sql = sql + "@requestID,@item" + index + ",@submittedByUser,@submittedByComputer,@userResponse) ";
                                linkCommand.Parameters.AddWithValue("@item" + index, computerName ?? "");
                                index++;
                            }
                        }
                    }
                    // An empty batch means there were no recipients. The request row then stays
                    // without links, and the confirmation can still appear.
                    if (sql != "")
                    {
                        try
                        {
                            // Only the connection is in a using block; the command is disposed by
                            // hand on both the failure and the success path.
                            using (System.Data.SqlClient.SqlConnection conn2 = new System.Data.SqlClient.SqlConnection(this.DatabaseConnection.ConnectionString))
                            {
                                linkCommand.CommandText = sql;
                                linkCommand.Connection = conn2;
                                conn2.Open();
                                // All link inserts run as one batch; a failure is reported
                                // instead of the confirmation below.
                                linkCommand.ExecuteNonQuery();
                            }
                        }
                        catch
                        {
                            MessageBox.Show("Your request could not be submitted");
                            linkCommand.Dispose();
                            return;
                        }
                    }
                    linkCommand.Dispose();
                    // Reached after a successful batch or when there was no batch; a failed batch
                    // has already returned.
                    if (this.ConfirmSubmitted)
                    {
                        MessageBox.Show("Your request has been submitted");
                    }
                }
            }
        }
        #endregion
        #region [Private Variables]
        /// <summary>
        /// Null until Show runs; ButtonMoveToXY and Location check for this.
        /// </summary>
        private Panel _button;
        /// <summary>
        /// Set by the input prompt and sent with both the request row and every link row; null is
        /// sent as an empty string.
        /// </summary>
        private string _userResponse;
        #endregion
    }

}
