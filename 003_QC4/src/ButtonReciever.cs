/*
 * Shows one incoming notification as a borderless, always-on-top 500x300 window, then reports how
 * the user dismissed it. The frame is a coloured border image, and the colour-keyed background is
 * transparent. Show builds all labels, images and action panels, lets the user drag the window by
 * any non-button part through shared mouse handlers and offset fields, and queues the alert sound
 * on a SoundOutput. The close panel raises ButtonClosed with Responded false. The respond panel
 * raises it with Responded true, first through a reply prompt when EnableAcknowledge is set. No
 * code here closes the window; Dispose disposes it.
 */
namespace QC4
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class ButtonReciever
    {
        /// <summary>
        /// Disposes whichever window _item holds; before Show, that is the placeholder form created
        /// with the field.
        /// </summary>
        public void Dispose()
        {
            _item.Dispose();
        }
        #region [Properties]
        public System.Drawing.Image Photo { get; set; }
        public System.Drawing.Image ButtonImage { get; set; }
        public string ButtonID { get; set; }
        /// <summary>
        /// Icon object assigned to the window, separate from the Icon byte array.
        /// </summary>
        public Icon Ico { get; set; }
        public bool Flag { get; set; }
        public bool flagNew { get; set; }
        public string ID { get; set; }
        public string Title { get; set; }
        public byte[] Icon { get; set; }
        public byte[] Sound { get; set; }
        /// <summary>
        /// Colour name matched case-insensitively. It must be non-null because Show calls ToLower
        /// on it, and an unknown name falls back to the red border.
        /// </summary>
        public string Border { get; set; }
        public string Message { get; set; }
        public bool PlaySound { get; set; }
        public bool EnableAcknowledge { get; set; }
        public bool ShowRespondButton { get; set; }
        public bool ShowCloseButton { get; set; }
        public string PopUpMessage { get; set; }
        /// <summary>
        /// When true, the close panel is never added, leaving the respond panel (if
        /// ShowRespondButton is set) as the only action offered.
        /// </summary>
        public bool AllUsersToRespond { get; set; }
        /// <summary>
        /// Must be set when PlaySound is true; a null Alarm, like any playback failure, is
        /// swallowed by Show's try/catch.
        /// </summary>
        public SoundOutput Alarm { get; set; }
        public bool DisplaySenderLocation { get; set; }
        /// <summary>
        /// Controls the sender label and the visibility of both the sender photo and the button
        /// image.
        /// </summary>
        public bool DisplaySenderName { get; set; }
        public string Location { get; set; }
        public string LocationDescription { get; set; }
        public string SenderComputer { get; set; }
        public string SenderName { get; set; }
        public string Submitted { get; set; }
        public string Response { get; set; }
        public int X { get; set; }
        /// <summary>
        /// Setting Y also applies the current X to the window, so after Show it moves the live
        /// window. Setting X alone moves nothing until Y is set again or Show runs.
        /// </summary>
        public int Y
        {
            get {return _item.Location.Y;}
            set {_item.Location = new Point(X, value); }
        }
        #endregion
        #region [Public Methods]
        public void Show()
        {
            // Creates the main form that the notification is displayed in
            // Y is read from the form it replaces, where the caller's value is held.
            _item = new Form() { Location = new Point(X, Y) };
            // Fixed size; every child position below is an absolute pixel coordinate inside this
            // 500x300 frame.
            _item.Size = new Size(500, 300);
            _item.Text = Title;
            _item.MaximizeBox = false;
            _item.MinimizeBox = false;
            _item.FormBorderStyle = FormBorderStyle.None;
            // Pixels of exactly the key colour, the BackColor included, are drawn see-through, so
            // only the border image's other pixels show.
            _item.TransparencyKey = System.Drawing.Color.LimeGreen;
            _item.BackColor = _item.TransparencyKey;
            // Sets the baground border of the notification window
            // The bordor is displayed by defining a background image for the main form
            switch (this.Border.ToLower())
            {
                case "aqua":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Aqua;
                    break;
                case "black":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Black;
                    break;
                case "blue":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Blue;
                    break;
                case "brown":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Brown;
                    break;
                case "darkblue":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_DarkBlue;
                    break;
                case "darkgreen":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_DarkGreen;
                    break;
                case "fuscia":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Fuscia;
                    break;
                case "green":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Green;
                    // This is the only border with a different transparency key; BackColor follows
                    // it so that the background stays transparent.
                    _item.TransparencyKey = System.Drawing.Color.Turquoise;
                    _item.BackColor = _item.TransparencyKey;
                    break;
                case "grey":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Grey;
                    break;
                case "orange":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Orange;
                    break;
                case "pink":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Pink;
                    break;
                case "purple":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Purple;
                    break;
                case "red":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Red;
                    break;
                case "yellow":
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Yellow;
                    break;
                default:
                    _item.BackgroundImage = QC4.Properties.Resources.Border_Red;
                    break;
            }
            _item.TopMost = true;
            _item.Icon = this.Ico;
            // sets the message label that appears near the sender image/icon
            Label lblMain = new Label();
            lblMain.Location = new Point(192, 31);
            lblMain.Size = new Size(151, 20);
            lblMain.Text = this.PopUpMessage;
            lblMain.BackColor = Color.Transparent;
            lblMain.ForeColor = Color.White;
            lblMain.Font = new Font("Poppins", 12, FontStyle.Bold, GraphicsUnit.Point, 0);
            // Every child except the two action panels gets the drag handlers. Each child reports
            // coordinates relative to itself, and the move math uses only differences, so dragging
            // works from any of them.
            lblMain.MouseDown += new MouseEventHandler(_item_MouseDown);
            lblMain.MouseUp += new MouseEventHandler(_item_MouseUp);
            lblMain.MouseMove += new MouseEventHandler(_item_MouseMove);
            _item.Controls.Add(lblMain);
            // sets the label displaying who sent the Message
            Label lblTop = new Label();
            lblTop.Location = new Point(18, 120);
            lblTop.Size = new Size(250, 25);
            lblTop.Text = "Sent by: " + this.SenderName;
            lblTop.BackColor = Color.Transparent;
            lblTop.ForeColor = Color.Black;
            lblTop.Font = new Font("Poppins", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblTop.MouseDown += new MouseEventHandler(_item_MouseDown);
            lblTop.MouseUp += new MouseEventHandler(_item_MouseUp);
            lblTop.MouseMove += new MouseEventHandler(_item_MouseMove);
            // The label is built either way but added only when the sender name is to be shown.
            if (this.DisplaySenderName) { _item.Controls.Add(lblTop); }
            // sets the message label
            Label lblMessage = new Label();
            // AutoSize grows the label to fit Message up to 462x58, so longer text wraps at that
            // width and is cut off below 58 pixels.
            lblMessage.AutoSize = true;
            lblMessage.Location = new Point(18, 195);
            lblMessage.Size = new Size(79, 26);
            lblMessage.MaximumSize = new Size(462, 58);
            lblMessage.Text = this.Message;
            lblMessage.BackColor = Color.Transparent;
            lblMessage.ForeColor = Color.Black;
            lblMessage.Font = new Font("Poppins", 11.25F, FontStyle.Italic, GraphicsUnit.Point, 0);
            lblMessage.MouseDown += new MouseEventHandler(_item_MouseDown);
            lblMessage.MouseUp += new MouseEventHandler(_item_MouseUp);
            lblMessage.MouseMove += new MouseEventHandler(_item_MouseMove);
            _item.Controls.Add(lblMessage);
            // sets the close button when required
            Panel btnClose = new Panel();
            btnClose.Location = new Point(226, 178);
            btnClose.BackgroundImage = QC4.Properties.Resources.ResponseCloseButton;
            btnClose.Size = new Size(110, 40);
            btnClose.BackColor = Color.Transparent;
            btnClose.Cursor = Cursors.Hand;
            btnClose.MouseClick += new MouseEventHandler(CloseButton_MouseClick);
            // The close panel needs ShowCloseButton and a false AllUsersToRespond; the panel is
            // created in every case.
            if (!this.AllUsersToRespond && this.ShowCloseButton) { _item.Controls.Add(btnClose); }
            // sets the respond button when required
            if (this.ShowRespondButton)
            {
                // Added whenever ShowRespondButton is set, independent of the close panel's rules.
                Panel btnRespond = new Panel();
                btnRespond.Location = new Point(367, 248);
                btnRespond.BackgroundImage = QC4.Properties.Resources.ResponseRespondingButton;
                btnRespond.Size = new Size(110, 40);
                btnRespond.BackColor = Color.Transparent;
                btnRespond.Cursor = Cursors.Hand;
                btnRespond.MouseClick += new MouseEventHandler(RespondButton_MouseClick);
                _item.Controls.Add(btnRespond);
            }
            // Sets the sender's photo
            PictureBox picSender = new PictureBox();
            // Added in every case but visible only when the sender name is shown. Without a Photo
            // it is an empty 120x120 box.
            picSender.Visible = this.DisplaySenderName;
            picSender.Size = new Size(120, 120);
            picSender.Location = new Point(360, 70);
            if (this.Photo != null) { picSender.BackgroundImage = this.Photo; }
            picSender.MouseDown += new MouseEventHandler(_item_MouseDown);
            picSender.MouseUp += new MouseEventHandler(_item_MouseUp);
            picSender.MouseMove += new MouseEventHandler(_item_MouseMove);
            _item.Controls.Add(picSender);
            // Sets the button photo
            PictureBox picButtonImage = new PictureBox();
            // Visibility follows DisplaySenderName as well, while the next lines add this box only
            // when a ButtonImage exists.
            picButtonImage.Visible = this.DisplaySenderName;
            picButtonImage.Size = new Size(54, 54);
            picButtonImage.Location = new Point(18, 18);
            picButtonImage.BackColor = Color.White;
            picButtonImage.BackgroundImageLayout = ImageLayout.Stretch;
            if (this.ButtonImage != null) { picButtonImage.BackgroundImage = this.ButtonImage; }
            picButtonImage.MouseDown += new MouseEventHandler(_item_MouseDown);
            picButtonImage.MouseUp += new MouseEventHandler(_item_MouseUp);
            picButtonImage.MouseMove += new MouseEventHandler(_item_MouseMove);
            if (this.ButtonImage != null) { _item.Controls.Add(picButtonImage); }
            // sets the button name that the notification alert was sent from
            Label lblButton = new Label();
            lblButton.Location = new Point(18, 155);
            lblButton.Size = new Size(350, 25);
            lblButton.BackColor = Color.Transparent;
            lblButton.ForeColor = Color.Black;
            lblButton.Font = new Font("Poppins", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            // Based on the setting of the button the location of the sender is shown
            if (this.DisplaySenderLocation)
            {
                // Falls back from LocationDescription to Location to SenderComputer. The checks
                // compare with "", so a null value passes and the label shows only the prefix.
                if (this.LocationDescription != "")
                {
                    lblButton.Text = "Sent From: " + this.LocationDescription;
                }
                else
                {
                    if (this.Location != "")
                    {
                        lblButton.Text = "Sent From: " + this.Location;
                    }
                    else
                    {
                        lblButton.Text = "Sent From: " + this.SenderComputer;
                    }
                }
            }
            lblButton.MouseDown += new MouseEventHandler(_item_MouseDown);
            lblButton.MouseUp += new MouseEventHandler(_item_MouseUp);
            lblButton.MouseMove += new MouseEventHandler(_item_MouseMove);
            // Always added; when DisplaySenderLocation is false, it stays empty.
            _item.Controls.Add(lblButton);
            _item.MouseDown += new MouseEventHandler(_item_MouseDown);
            _item.MouseUp += new MouseEventHandler(_item_MouseUp);
            _item.MouseMove += new MouseEventHandler(_item_MouseMove);
            // Shown modelessly, so Show returns right away and the result arrives later through
            // ButtonClosed.
            _item.Show();
            // Plays the notification sound
            try
            {
                // SoundOutput ignores an item whose ButtonID is already queued, so several
                // notifications from one button within a timer tick play the sound once.
                if (this.PlaySound) { this.Alarm.Play(new SoundItem(this.Sound, ButtonID)); }
            }
            catch { }
        }
        #endregion
        #region [Form dragging]
        /// <summary>
        /// Example: pressing at (10,5) inside a label records the offset (10,5). Moving to (14,8)
        /// gives a delta of (4,3), so a window at (100,200) moves to (104,203), which puts the
        /// pointer back at about (10,5) relative to the label.
        /// </summary>
        private void _item_MouseMove(object sender, MouseEventArgs e)
        {
            int xMoveCalculation = 0;
            int yMoveCalculation = 0;
            if (this._formMoveEnabled)
            {
                xMoveCalculation = (e.X - this._formMoveXOffset) + this._item.Location.X;
                yMoveCalculation = (e.Y - this._formMoveYOffset) + this._item.Location.Y;
                this._item.Location = new Point(xMoveCalculation, yMoveCalculation);
            }
        }
        private void _item_MouseUp(object sender, MouseEventArgs e)
        {
            // Ends the drag. The stored offsets are overwritten by the next MouseDown before any
            // further move uses them.
            this._formMoveEnabled = false;
            this._formMoveXOffset = e.X;
            this._formMoveYOffset = e.Y;
        }
        private void _item_MouseDown(object sender, MouseEventArgs e)
        {
            // Any mouse button starts a drag, and the press point becomes the reference for the
            // following moves.
            this._formMoveEnabled = true;
            this._formMoveXOffset = e.X;
            this._formMoveYOffset = e.Y;
        }
        #endregion
        #region [Private Methods]
        /// <summary>
        /// Handles the respond button press from the notification
        /// Check is acknowledgement is required first
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RespondButton_MouseClick(object sender, MouseEventArgs e)
        {
            if (this.EnableAcknowledge)
            {
                // TopMost is turned off so the prompt can come in front of the notification.
                _item.TopMost = false;
                FormUserInputPrompt frmReply = new FormUserInputPrompt();
                // Blank replies are allowed here, whatever the sending button's own setting is.
                frmReply.AllowBlankResponse = true;
                frmReply.PromptText = "Please enter a response";
                frmReply.FormClosing += new FormClosingEventHandler(Res_FormClosing);
                frmReply.Show();
            }
            else
            {
                RespondButton();
            }
        }
        /// <summary>
        /// Closes the notification and notifies the quick call message loop that the button is closed
        /// and returns a waiting object that contains all the information about the sender and the button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_MouseClick(object sender, MouseEventArgs e)
        {
            // Notifies the main process the notification is closed
            ButtonClosedArgs rt = new ButtonClosedArgs();
            // Raising the event is all this does; the window stays open unless a subscriber
            // disposes it.
            rt.Button = this;
            rt.ID = this.ID;
            rt.Responded = false;
            OnButtonClosed(rt);
        }
        /// <summary>
        /// Handles the response from the users acknowledgement window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Res_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Any close of the prompt, confirmed or cancelled, stores the reply and counts as a
            // response.
            FormUserInputPrompt frm = (FormUserInputPrompt)sender;
            this.Response = frm.Response;
            RespondButton();
        }
        /// <summary>
        /// Handles the respond button in the event handler
        /// </summary>
        private void RespondButton()
        {
            // Notifies the main process the notification  is closed
            ButtonClosedArgs rt = new ButtonClosedArgs();
            rt.Button = this;
            rt.ID = this.ID;
            // Responded true separates this path from the close panel, which sends false with the
            // same ID.
            rt.Responded = true;
            OnButtonClosed(rt);
        }
        #endregion
        #region [ButtonClosed event handler code]
        /// <summary>
        /// Raised by both the close and the respond path with this object as sender.
        /// </summary>
        public event EventHandler<ButtonClosedArgs> ButtonClosed;
        protected virtual void OnButtonClosed(ButtonClosedArgs e)
        {
            // The delegate is copied to a local so that a handler removed between the null check
            // and the call cannot cause a call through null.
            EventHandler<ButtonClosedArgs> handler = ButtonClosed;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion
        #region [Private Variables]
        /// <summary>
        /// Shared by all the drag handlers of the window and its children; only one drag can be in
        /// progress at a time.
        /// </summary>
        bool _formMoveEnabled = false;
        int _formMoveXOffset = 0;
        int _formMoveYOffset = 0;
        /// <summary>
        /// Starts as a placeholder form so that Y can be set and read before Show, which replaces
        /// it with the real window.
        /// </summary>
        private Form _item = new Form();
        #endregion
    }

}
