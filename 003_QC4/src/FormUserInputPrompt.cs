namespace QC4
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Asks the user for a reply before a call is sent or answered. The caller reads Response and
    /// IsCancelled in its FormClosing handler.
    /// </summary>
    public class FormUserInputPrompt : Form
    {
        #region [Properties]
        public bool AllowBlankResponse { get; set; }
        public string PromptText
        {
            get { return _labelPrompt.Text; }
            set { _labelPrompt.Text = value; }
        }
        public string Response
        {
            get { return _textResponse.Text; }
        }
        /// <summary>
        /// True unless the form was closed by OK with an accepted reply.
        /// </summary>
        public bool IsCancelled { get; private set; }
        #endregion
        #region [Constructor]
        public FormUserInputPrompt()
        {
            this.Text = "QuickCall 4";
            this.Size = new Size(400, 190);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            _labelPrompt.Location = new Point(12, 12);
            _labelPrompt.Size = new Size(360, 20);
            _textResponse.Location = new Point(12, 40);
            _textResponse.Size = new Size(360, 20);
            _labelMessage.Location = new Point(12, 68);
            _labelMessage.Size = new Size(360, 20);
            _labelMessage.ForeColor = Color.Red;
            _buttonOK.Text = "OK";
            _buttonOK.Location = new Point(216, 100);
            _buttonOK.Click += new EventHandler(_buttonOK_Click);
            _buttonCancel.Text = "Cancel";
            _buttonCancel.Location = new Point(297, 100);
            _buttonCancel.Click += new EventHandler(_buttonCancel_Click);
            this.AcceptButton = _buttonOK;
            this.CancelButton = _buttonCancel;
            this.Controls.Add(_labelPrompt);
            this.Controls.Add(_textResponse);
            this.Controls.Add(_labelMessage);
            this.Controls.Add(_buttonOK);
            this.Controls.Add(_buttonCancel);
        }
        #endregion
        #region [Private Methods]
        private void _buttonOK_Click(object sender, EventArgs e)
        {
            // A blank reply is refused unless the caller allows it; the form stays open.
            if (!AllowBlankResponse && _textResponse.Text.Trim() == "")
            {
                _labelMessage.Text = "Please enter a response";
                return;
            }
            _accepted = true;
            this.Close();
        }
        private void _buttonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Sets IsCancelled before the caller's FormClosing handler runs, whatever closed the form.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            IsCancelled = !_accepted;
            base.OnFormClosing(e);
        }
        #endregion
        #region [Private Variables]
        private Label _labelPrompt = new Label();
        private Label _labelMessage = new Label();
        private TextBox _textResponse = new TextBox();
        private System.Windows.Forms.Button _buttonOK = new System.Windows.Forms.Button();
        private System.Windows.Forms.Button _buttonCancel = new System.Windows.Forms.Button();
        private bool _accepted = false;
        #endregion
    }
}
