/*
 * Shows two check-box lists side by side, filled from the Computers and Users setters, and lets
 * the user tick which names receive the call. SelectedComputers and SelectedUsers read the ticked
 * items afresh on each call, so they reflect the boxes at that moment. OK marks the form accepted
 * before closing. OnFormClosing turns that mark into IsCancelled before base raises FormClosing,
 * so a handler there sees both the flag and the still-populated lists.
 */
namespace QC4
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Lets the user tick which of a button's linked computers and users receive the call. The
    /// caller reads SelectedComputers, SelectedUsers and IsCancelled in its FormClosing handler.
    /// </summary>
    public class FormUserSelection : Form
    {
        #region [Properties]
        /// <summary>
        /// The setter keeps the caller's list and copies its names into the check-box list,
        /// dropping earlier items and ticks. Later changes to that list don't reach the screen, and
        /// a null value is stored and then throws in the foreach.
        /// </summary>
        public List<string> Computers
        {
            get { return _computers; }
            set
            {
                _computers = value;
                _listComputers.Items.Clear();
                foreach (string computer in value) _listComputers.Items.Add(computer);
            }
        }
        public List<string> Users
        {
            get { return _users; }
            set
            {
                _users = value;
                _listUsers.Items.Clear();
                foreach (string user in value) _listUsers.Items.Add(user);
            }
        }
        /// <summary>
        /// Each read builds a new list from CheckedItems in list order. A name added twice and
        /// ticked twice comes back twice, and with nothing ticked the list is empty.
        /// </summary>
        public List<string> SelectedComputers
        {
            get { return CheckedNames(_listComputers); }
        }
        public List<string> SelectedUsers
        {
            get { return CheckedNames(_listUsers); }
        }
        /// <summary>
        /// True unless the form was closed by OK.
        /// </summary>
        public bool IsCancelled { get; private set; }
        #endregion
        #region [Constructor]
        public FormUserSelection()
        {
            this.Text = "Select receivers";
            this.Size = new Size(420, 330);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            Label labelComputers = new Label();
            labelComputers.Text = "Computers";
            labelComputers.Location = new Point(12, 9);
            Label labelUsers = new Label();
            labelUsers.Text = "Users";
            labelUsers.Location = new Point(204, 9);
            _listComputers.Location = new Point(12, 32);
            _listComputers.Size = new Size(180, 200);
            // CheckOnClick makes a single click toggle a tick rather than first selecting the row.
            _listComputers.CheckOnClick = true;
            _listUsers.Location = new Point(204, 32);
            _listUsers.Size = new Size(180, 200);
            _listUsers.CheckOnClick = true;
            _buttonOK.Text = "OK";
            _buttonOK.Location = new Point(228, 245);
            _buttonOK.Click += new EventHandler(_buttonOK_Click);
            _buttonCancel.Text = "Cancel";
            _buttonCancel.Location = new Point(309, 245);
            _buttonCancel.Click += new EventHandler(_buttonCancel_Click);
            // Escape presses Cancel through CancelButton, but no AcceptButton is set, so Enter
            // doesn't press OK.
            this.CancelButton = _buttonCancel;
            this.Controls.Add(labelComputers);
            this.Controls.Add(labelUsers);
            this.Controls.Add(_listComputers);
            this.Controls.Add(_listUsers);
            this.Controls.Add(_buttonOK);
            this.Controls.Add(_buttonCancel);
        }
        #endregion
        #region [Private Methods]
        private List<string> CheckedNames(CheckedListBox list)
        {
            List<string> names = new List<string>();
            foreach (object item in list.CheckedItems) names.Add(item.ToString());
            return names;
        }
        private void _buttonOK_Click(object sender, EventArgs e)
        {
            // The flag must be set before Close, because Close runs OnFormClosing at once and
            // reads the flag there.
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
            // Escape, Cancel, the title bar's close box or any other close without OK leaves
            // _accepted false, so IsCancelled is true.
            IsCancelled = !_accepted;
            base.OnFormClosing(e);
        }
        #endregion
        #region [Private Variables]
        private List<string> _computers = new List<string>();
        private List<string> _users = new List<string>();
        private CheckedListBox _listComputers = new CheckedListBox();
        private CheckedListBox _listUsers = new CheckedListBox();
        private System.Windows.Forms.Button _buttonOK = new System.Windows.Forms.Button();
        private System.Windows.Forms.Button _buttonCancel = new System.Windows.Forms.Button();
        private bool _accepted = false;
        #endregion
    }
}
