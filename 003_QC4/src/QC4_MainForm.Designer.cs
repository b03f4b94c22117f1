namespace QC4
{
    partial class QC4_MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(QC4_MainForm));
            this._panelBorderLeft = new System.Windows.Forms.Panel();
            this._panelRight = new System.Windows.Forms.Panel();
            this._panelBorderRight = new System.Windows.Forms.Panel();
            this._panelBottom = new System.Windows.Forms.Panel();
            this._panelBottomBorder = new System.Windows.Forms.Panel();
            this._panelBottomRight = new System.Windows.Forms.Panel();
            this._panelBottomLeft = new System.Windows.Forms.Panel();
            this._panelTop = new System.Windows.Forms.Panel();
            this._panelBorderTop = new System.Windows.Forms.Panel();
            this._panelTopLeft = new System.Windows.Forms.Panel();
            this._panelTopRight = new System.Windows.Forms.Panel();
            this._panelBackground = new System.Windows.Forms.Panel();
            this._pictureBoxButton = new System.Windows.Forms.PictureBox();
            this._panelWorkspace = new System.Windows.Forms.Panel();
            this._timerAlertCheck = new System.Windows.Forms.Timer(this.components);
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this._panelRight.SuspendLayout();
            this._panelBottom.SuspendLayout();
            this._panelTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pictureBoxButton)).BeginInit();
            this._panelWorkspace.SuspendLayout();
            this.SuspendLayout();
            // 
            // _panelBorderLeft
            // 
            this._panelBorderLeft.BackColor = System.Drawing.Color.Transparent;
            this._panelBorderLeft.BackgroundImage = global::QC4.Properties.Resources.Left_Border;
            this._panelBorderLeft.Dock = System.Windows.Forms.DockStyle.Left;
            this._panelBorderLeft.Location = new System.Drawing.Point(0, 27);
            this._panelBorderLeft.Margin = new System.Windows.Forms.Padding(4);
            this._panelBorderLeft.Name = "_panelBorderLeft";
            this._panelBorderLeft.Size = new System.Drawing.Size(88, 429);
            this._panelBorderLeft.TabIndex = 6;
            // 
            // _panelRight
            // 
            this._panelRight.BackColor = System.Drawing.Color.Transparent;
            this._panelRight.Controls.Add(this._panelBorderRight);
            this._panelRight.Dock = System.Windows.Forms.DockStyle.Right;
            this._panelRight.Location = new System.Drawing.Point(505, 27);
            this._panelRight.Margin = new System.Windows.Forms.Padding(4);
            this._panelRight.Name = "_panelRight";
            this._panelRight.Size = new System.Drawing.Size(20, 429);
            this._panelRight.TabIndex = 4;
            // 
            // _panelBorderRight
            // 
            this._panelBorderRight.BackColor = System.Drawing.Color.Transparent;
            this._panelBorderRight.BackgroundImage = global::QC4.Properties.Resources.Right_Border;
            this._panelBorderRight.Dock = System.Windows.Forms.DockStyle.Right;
            this._panelBorderRight.Location = new System.Drawing.Point(0, 0);
            this._panelBorderRight.Margin = new System.Windows.Forms.Padding(4);
            this._panelBorderRight.Name = "_panelBorderRight";
            this._panelBorderRight.Size = new System.Drawing.Size(20, 429);
            this._panelBorderRight.TabIndex = 6;
            // 
            // _panelBottom
            // 
            this._panelBottom.BackColor = System.Drawing.Color.Transparent;
            this._panelBottom.Controls.Add(this._panelBottomBorder);
            this._panelBottom.Controls.Add(this._panelBottomRight);
            this._panelBottom.Controls.Add(this._panelBottomLeft);
            this._panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._panelBottom.Location = new System.Drawing.Point(0, 456);
            this._panelBottom.Margin = new System.Windows.Forms.Padding(4);
            this._panelBottom.Name = "_panelBottom";
            this._panelBottom.Size = new System.Drawing.Size(525, 18);
            this._panelBottom.TabIndex = 3;
            // 
            // _panelBottomBorder
            // 
            this._panelBottomBorder.BackgroundImage = global::QC4.Properties.Resources.Bottom_Border;
            this._panelBottomBorder.Dock = System.Windows.Forms.DockStyle.Fill;
            this._panelBottomBorder.Location = new System.Drawing.Point(88, 0);
            this._panelBottomBorder.Margin = new System.Windows.Forms.Padding(4);
            this._panelBottomBorder.Name = "_panelBottomBorder";
            this._panelBottomBorder.Size = new System.Drawing.Size(417, 18);
            this._panelBottomBorder.TabIndex = 7;
            // 
            // _panelBottomRight
            // 
            this._panelBottomRight.BackColor = System.Drawing.Color.Transparent;
            this._panelBottomRight.BackgroundImage = global::QC4.Properties.Resources.Bottom_Right_Corner;
            this._panelBottomRight.Dock = System.Windows.Forms.DockStyle.Right;
            this._panelBottomRight.Location = new System.Drawing.Point(505, 0);
            this._panelBottomRight.Margin = new System.Windows.Forms.Padding(4);
            this._panelBottomRight.Name = "_panelBottomRight";
            this._panelBottomRight.Size = new System.Drawing.Size(20, 18);
            this._panelBottomRight.TabIndex = 6;
            // 
            // _panelBottomLeft
            // 
            this._panelBottomLeft.BackColor = System.Drawing.Color.Transparent;
            this._panelBottomLeft.BackgroundImage = global::QC4.Properties.Resources.Bottom_Left_Corner;
            this._panelBottomLeft.Dock = System.Windows.Forms.DockStyle.Left;
            this._panelBottomLeft.Location = new System.Drawing.Point(0, 0);
            this._panelBottomLeft.Margin = new System.Windows.Forms.Padding(4);
            this._panelBottomLeft.Name = "_panelBottomLeft";
            this._panelBottomLeft.Size = new System.Drawing.Size(88, 18);
            this._panelBottomLeft.TabIndex = 6;
            this._panelBottomLeft.Paint += new System.Windows.Forms.PaintEventHandler(this._panelBottomLeft_Paint);
            // 
            // _panelTop
            // 
            this._panelTop.BackColor = System.Drawing.Color.Transparent;
            this._panelTop.Controls.Add(this._panelBorderTop);
            this._panelTop.Controls.Add(this._panelTopLeft);
            this._panelTop.Controls.Add(this._panelTopRight);
            this._panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this._panelTop.Location = new System.Drawing.Point(0, 0);
            this._panelTop.Margin = new System.Windows.Forms.Padding(4);
            this._panelTop.Name = "_panelTop";
            this._panelTop.Size = new System.Drawing.Size(525, 27);
            this._panelTop.TabIndex = 2;
            // 
            // _panelBorderTop
            // 
            this._panelBorderTop.BackColor = System.Drawing.Color.Transparent;
            this._panelBorderTop.BackgroundImage = global::QC4.Properties.Resources.Top_Border;
            this._panelBorderTop.Dock = System.Windows.Forms.DockStyle.Fill;
            this._panelBorderTop.Location = new System.Drawing.Point(88, 0);
            this._panelBorderTop.Margin = new System.Windows.Forms.Padding(4);
            this._panelBorderTop.Name = "_panelBorderTop";
            this._panelBorderTop.Size = new System.Drawing.Size(417, 27);
            this._panelBorderTop.TabIndex = 6;
            // 
            // _panelTopLeft
            // 
            this._panelTopLeft.BackColor = System.Drawing.Color.Transparent;
            this._panelTopLeft.BackgroundImage = global::QC4.Properties.Resources.Top_Left_Corner;
            this._panelTopLeft.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this._panelTopLeft.Dock = System.Windows.Forms.DockStyle.Left;
            this._panelTopLeft.Location = new System.Drawing.Point(0, 0);
            this._panelTopLeft.Margin = new System.Windows.Forms.Padding(4);
            this._panelTopLeft.Name = "_panelTopLeft";
            this._panelTopLeft.Size = new System.Drawing.Size(88, 27);
            this._panelTopLeft.TabIndex = 6;
            // 
            // _panelTopRight
            // 
            this._panelTopRight.BackColor = System.Drawing.Color.Transparent;
            this._panelTopRight.BackgroundImage = global::QC4.Properties.Resources.Top_Right_Corner;
            this._panelTopRight.Dock = System.Windows.Forms.DockStyle.Right;
            this._panelTopRight.Location = new System.Drawing.Point(505, 0);
            this._panelTopRight.Margin = new System.Windows.Forms.Padding(4);
            this._panelTopRight.Name = "_panelTopRight";
            this._panelTopRight.Size = new System.Drawing.Size(20, 27);
            this._panelTopRight.TabIndex = 1;
            // 
            // _panelBackground
            // 
            this._panelBackground.BackgroundImage = global::QC4.Properties.Resources.Fill;
            this._panelBackground.Dock = System.Windows.Forms.DockStyle.Fill;
            this._panelBackground.Location = new System.Drawing.Point(0, 27);
            this._panelBackground.Margin = new System.Windows.Forms.Padding(4);
            this._panelBackground.Name = "_panelBackground";
            this._panelBackground.Size = new System.Drawing.Size(525, 429);
            this._panelBackground.TabIndex = 6;
            // 
            // _pictureBoxButton
            // 
            this._pictureBoxButton.BackColor = System.Drawing.Color.Transparent;
            this._pictureBoxButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this._pictureBoxButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this._pictureBoxButton.Image = global::QC4.Properties.Resources.bn_45x45;
            this._pictureBoxButton.Location = new System.Drawing.Point(16, 15);
            this._pictureBoxButton.Margin = new System.Windows.Forms.Padding(4);
            this._pictureBoxButton.Name = "_pictureBoxButton";
            this._pictureBoxButton.Size = new System.Drawing.Size(60, 55);
            this._pictureBoxButton.TabIndex = 0;
            this._pictureBoxButton.TabStop = false;
            this._pictureBoxButton.MouseClick += new System.Windows.Forms.MouseEventHandler(this._pictureBoxButton_MouseClick);
            this._pictureBoxButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this._pictureBoxButton_MouseDown);
            this._pictureBoxButton.MouseMove += new System.Windows.Forms.MouseEventHandler(this._pictureBoxButton_MouseMove);
            this._pictureBoxButton.MouseUp += new System.Windows.Forms.MouseEventHandler(this._pictureBoxButton_MouseUp);
            // 
            // _panelWorkspace
            // 
            this._panelWorkspace.Controls.Add(this._panelBorderLeft);
            this._panelWorkspace.Controls.Add(this._panelRight);
            this._panelWorkspace.Controls.Add(this._panelBackground);
            this._panelWorkspace.Controls.Add(this._panelTop);
            this._panelWorkspace.Controls.Add(this._panelBottom);
            this._panelWorkspace.Location = new System.Drawing.Point(77, 15);
            this._panelWorkspace.Margin = new System.Windows.Forms.Padding(4);
            this._panelWorkspace.Name = "_panelWorkspace";
            this._panelWorkspace.Size = new System.Drawing.Size(525, 474);
            this._panelWorkspace.TabIndex = 2;
            // 
            // _timerAlertCheck
            // 
            this._timerAlertCheck.Interval = 2000;
            this._timerAlertCheck.Tick += new System.EventHandler(this._timerAlertCheck_Tick);
            // 
            // notifyIcon
            // 
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "QuickCall 4";
            this.notifyIcon.Visible = true;
            // 
            // QC4_MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Gray;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(672, 528);
            this.ControlBox = false;
            this.Controls.Add(this._pictureBoxButton);
            this.Controls.Add(this._panelWorkspace);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "QC4_MainForm";
            this.Opacity = 0D;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "QuickCall 4";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.QC4_MainForm_FormClosing);
            this.Load += new System.EventHandler(this.QC4_MainForm_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.QC4_MainForm_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.QC4_MainForm_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.QC4_MainForm_MouseUp);
            this._panelRight.ResumeLayout(false);
            this._panelBottom.ResumeLayout(false);
            this._panelTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._pictureBoxButton)).EndInit();
            this._panelWorkspace.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.PictureBox _pictureBoxButton;
        private System.Windows.Forms.Panel _panelTopRight;
        private System.Windows.Forms.Panel _panelTop;
        private System.Windows.Forms.Panel _panelBottom;
        private System.Windows.Forms.Panel _panelBottomRight;
        private System.Windows.Forms.Panel _panelBottomLeft;
        private System.Windows.Forms.Panel _panelRight;
        private System.Windows.Forms.Panel _panelTopLeft;
        private System.Windows.Forms.Panel _panelBorderLeft;
        private System.Windows.Forms.Panel _panelBorderRight;
        private System.Windows.Forms.Panel _panelBottomBorder;
        private System.Windows.Forms.Panel _panelBorderTop;
        private System.Windows.Forms.Panel _panelBackground;
        private System.Windows.Forms.Panel _panelWorkspace;
        private System.Windows.Forms.NotifyIcon notifyIcon;
    }
}
