/*
 * Builds a borderless, always-on-top 500 by 300 window drawn over a border image, with an icon and
 * title at the top left, who answered and from where below them, the reply in italics, and a photo
 * on the right. Callers fill it through the six properties. Each property reads or writes a child
 * control directly, so a value set before or after the form is shown appears in that control.
 * Clicking the close image closes the form.
 */
namespace QC4
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Tells the sender that their call was answered: the button's title and icon, who answered,
    /// from where, their reply and photo.
    /// </summary>
    public class FormAlertResponse : Form
    {
        #region [Properties]
        public string ButtonTitle
        {
            get { return _labelTitle.Text; }
            set { _labelTitle.Text = value; }
        }
        public string Message
        {
            get { return _labelMessage.Text; }
            set { _labelMessage.Text = value; }
        }
        public string UserDisplayName
        {
            get { return _labelUser.Text; }
            set { _labelUser.Text = value; }
        }
        public string LocationText
        {
            get { return _labelLocation.Text; }
            set { _labelLocation.Text = value; }
        }
        /// <summary>
        /// The icon and the photo are held as BackgroundImage. The icon box stretches its image to
        /// 60 by 60, while the photo box keeps its default background layout rather than Stretch.
        /// </summary>
        public Image ButtonIcon
        {
            get { return _pictureIcon.BackgroundImage; }
            set { _pictureIcon.BackgroundImage = value; }
        }
        public Image Photo
        {
            get { return _picturePhoto.BackgroundImage; }
            set { _picturePhoto.BackgroundImage = value; }
        }
        #endregion
        #region [Constructor]
        /// <summary>
        /// Every child control already exists here because field initializers run before the
        /// constructor body. The title starts at x 90 so it clears the 60-pixel icon, which runs
        /// from x 18 to 78.
        /// </summary>
        public FormAlertResponse()
        {
            this.Text = "QuickCall 4";
            this.Size = new Size(500, 300);
            this.FormBorderStyle = FormBorderStyle.None;
            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.BackgroundImage = QC4.Properties.Resources.Border_Response;
            _pictureIcon.Location = new Point(18, 18);
            _pictureIcon.Size = new Size(60, 60);
            _pictureIcon.BackgroundImageLayout = ImageLayout.Stretch;
            _pictureIcon.BackColor = Color.Transparent;
            _labelTitle.Location = new Point(90, 31);
            _labelTitle.Size = new Size(260, 25);
            _labelTitle.Font = new Font("Poppins", 12, FontStyle.Bold, GraphicsUnit.Point, 0);
            _labelUser.Location = new Point(18, 120);
            _labelUser.Size = new Size(330, 25);
            _labelLocation.Location = new Point(18, 150);
            _labelLocation.Size = new Size(330, 25);
            _labelMessage.Location = new Point(18, 195);
            _labelMessage.Size = new Size(330, 50);
            _labelMessage.Font = new Font("Poppins", 11.25F, FontStyle.Italic, GraphicsUnit.Point, 0);
            // The four labels get a transparent background so the form's border image shows behind
            // their text; the picture boxes and the close panel are made transparent one by one
            // below.
            foreach (Label label in new Label[] { _labelTitle, _labelUser, _labelLocation, _labelMessage })
            {
                label.BackColor = Color.Transparent;
                this.Controls.Add(label);
            }
            _picturePhoto.Location = new Point(360, 70);
            _picturePhoto.Size = new Size(120, 120);
            _picturePhoto.BackColor = Color.Transparent;
            // With no border or title bar, this panel, spanning 367 to 477 across and 248 to 288
            // down inside the 500 by 300 form, serves as the close button.
            _panelClose.Location = new Point(367, 248);
            _panelClose.Size = new Size(110, 40);
            _panelClose.BackgroundImage = QC4.Properties.Resources.ResponseClose;
            _panelClose.BackColor = Color.Transparent;
            _panelClose.Cursor = Cursors.Hand;
            _panelClose.MouseClick += new MouseEventHandler(_panelClose_MouseClick);
            this.Controls.Add(_pictureIcon);
            this.Controls.Add(_picturePhoto);
            this.Controls.Add(_panelClose);
        }
        #endregion
        #region [Private Methods]
        /// <summary>
        /// MouseClick is raised for left, right and middle clicks alike, so any mouse button closes
        /// the form.
        /// </summary>
        private void _panelClose_MouseClick(object sender, MouseEventArgs e)
        {
            this.Close();
        }
        #endregion
        #region [Private Variables]
        private Label _labelTitle = new Label();
        private Label _labelUser = new Label();
        private Label _labelLocation = new Label();
        private Label _labelMessage = new Label();
        private PictureBox _pictureIcon = new PictureBox();
        private PictureBox _picturePhoto = new PictureBox();
        private Panel _panelClose = new Panel();
        #endregion
    }
}
