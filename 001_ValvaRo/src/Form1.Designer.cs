namespace ValvaRo
{
    partial class Form1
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.tbDirection = new System.Windows.Forms.TabControl();
            this.tbOut = new System.Windows.Forms.TabPage();
            this.chkVerp = new System.Windows.Forms.CheckBox();
            this.chkReplyTo = new System.Windows.Forms.CheckBox();
            this.cboBodyType = new System.Windows.Forms.ComboBox();
            this.lblBodyType = new System.Windows.Forms.Label();
            this.btnRefreshOutbound = new System.Windows.Forms.Button();
            this.btnUpdateOutbound = new System.Windows.Forms.Button();
            this.cboDelNotify = new System.Windows.Forms.ComboBox();
            this.cboTxEncoding = new System.Windows.Forms.ComboBox();
            this.txtCertEncrypt = new System.Windows.Forms.TextBox();
            this.lblCertEncrypt = new System.Windows.Forms.Label();
            this.txtCertSign = new System.Windows.Forms.TextBox();
            this.lblDelNotify = new System.Windows.Forms.Label();
            this.lblCertSign = new System.Windows.Forms.Label();
            this.lblTxCoding = new System.Windows.Forms.Label();
            this.lblSmtpProfile = new System.Windows.Forms.Label();
            this.cboProfileOutbound = new System.Windows.Forms.ComboBox();
            this.tbIn = new System.Windows.Forms.TabPage();
            this.chkTryMatch = new System.Windows.Forms.CheckBox();
            this.chkVerpDecode = new System.Windows.Forms.CheckBox();
            this.chkPromoteCCBCC = new System.Windows.Forms.CheckBox();
            this.btnRefreshInbound = new System.Windows.Forms.Button();
            this.btnUpdateInbound = new System.Windows.Forms.Button();
            this.lblPopProfile = new System.Windows.Forms.Label();
            this.cboProfileInbound = new System.Windows.Forms.ComboBox();
            this.tbLicense = new System.Windows.Forms.TabPage();
            this.btnUpdateLicense = new System.Windows.Forms.Button();
            this.txtLicense = new System.Windows.Forms.TextBox();
            this.lblLicense = new System.Windows.Forms.Label();
            this.txtOrgId = new System.Windows.Forms.TextBox();
            this.lblOrgId = new System.Windows.Forms.Label();
            this.lblOrgName = new System.Windows.Forms.Label();
            this.cboOrganization = new System.Windows.Forms.ComboBox();
            this.tbDirection.SuspendLayout();
            this.tbOut.SuspendLayout();
            this.tbIn.SuspendLayout();
            this.tbLicense.SuspendLayout();
            this.SuspendLayout();
            // 
            // tbDirection
            // 
            this.tbDirection.Controls.Add(this.tbOut);
            this.tbDirection.Controls.Add(this.tbIn);
            this.tbDirection.Controls.Add(this.tbLicense);
            this.tbDirection.Location = new System.Drawing.Point(12, 12);
            this.tbDirection.Name = "tbDirection";
            this.tbDirection.SelectedIndex = 0;
            this.tbDirection.Size = new System.Drawing.Size(310, 342);
            this.tbDirection.TabIndex = 6;
            this.tbDirection.SelectedIndexChanged += new System.EventHandler(this.tbDirection_SelectedIndexChanged);
            // 
            // tbOut
            // 
            this.tbOut.Controls.Add(this.chkVerp);
            this.tbOut.Controls.Add(this.chkReplyTo);
            this.tbOut.Controls.Add(this.cboBodyType);
            this.tbOut.Controls.Add(this.lblBodyType);
            this.tbOut.Controls.Add(this.btnRefreshOutbound);
            this.tbOut.Controls.Add(this.btnUpdateOutbound);
            this.tbOut.Controls.Add(this.cboDelNotify);
            this.tbOut.Controls.Add(this.cboTxEncoding);
            this.tbOut.Controls.Add(this.txtCertEncrypt);
            this.tbOut.Controls.Add(this.lblCertEncrypt);
            this.tbOut.Controls.Add(this.txtCertSign);
            this.tbOut.Controls.Add(this.lblDelNotify);
            this.tbOut.Controls.Add(this.lblCertSign);
            this.tbOut.Controls.Add(this.lblTxCoding);
            this.tbOut.Controls.Add(this.lblSmtpProfile);
            this.tbOut.Controls.Add(this.cboProfileOutbound);
            this.tbOut.Location = new System.Drawing.Point(4, 22);
            this.tbOut.Name = "tbOut";
            this.tbOut.Padding = new System.Windows.Forms.Padding(3);
            this.tbOut.Size = new System.Drawing.Size(302, 316);
            this.tbOut.TabIndex = 0;
            this.tbOut.Text = "Outbound";
            this.tbOut.UseVisualStyleBackColor = true;
            // 
            // chkVerp
            // 
            this.chkVerp.AutoSize = true;
            this.chkVerp.Location = new System.Drawing.Point(17, 237);
            this.chkVerp.Name = "chkVerp";
            this.chkVerp.Size = new System.Drawing.Size(92, 17);
            this.chkVerp.TabIndex = 19;
            this.chkVerp.Text = "VERP Sender";
            this.chkVerp.UseVisualStyleBackColor = true;
            // 
            // chkReplyTo
            // 
            this.chkReplyTo.AutoSize = true;
            this.chkReplyTo.Location = new System.Drawing.Point(195, 237);
            this.chkReplyTo.Name = "chkReplyTo";
            this.chkReplyTo.Size = new System.Drawing.Size(89, 17);
            this.chkReplyTo.TabIndex = 19;
            this.chkReplyTo.Text = "Find ReplyTo";
            this.chkReplyTo.UseVisualStyleBackColor = true;
            // 
            // cboBodyType
            // 
            this.cboBodyType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboBodyType.FormattingEnabled = true;
            this.cboBodyType.Items.AddRange(new object[] {
            "HTML only",
            "Multipart (HTML+Plain)",
            "Plaintext only"});
            this.cboBodyType.Location = new System.Drawing.Point(117, 149);
            this.cboBodyType.Name = "cboBodyType";
            this.cboBodyType.Size = new System.Drawing.Size(167, 21);
            this.cboBodyType.TabIndex = 18;
            // 
            // lblBodyType
            // 
            this.lblBodyType.AutoSize = true;
            this.lblBodyType.Location = new System.Drawing.Point(17, 152);
            this.lblBodyType.Name = "lblBodyType";
            this.lblBodyType.Size = new System.Drawing.Size(58, 13);
            this.lblBodyType.TabIndex = 17;
            this.lblBodyType.Text = "Body Type";
            // 
            // btnRefreshOutbound
            // 
            this.btnRefreshOutbound.Location = new System.Drawing.Point(231, 9);
            this.btnRefreshOutbound.Name = "btnRefreshOutbound";
            this.btnRefreshOutbound.Size = new System.Drawing.Size(53, 23);
            this.btnRefreshOutbound.TabIndex = 15;
            this.btnRefreshOutbound.Text = "Refresh";
            this.btnRefreshOutbound.UseVisualStyleBackColor = true;
            this.btnRefreshOutbound.Click += new System.EventHandler(this.btnRefreshOutbound_Click);
            // 
            // btnUpdateOutbound
            // 
            this.btnUpdateOutbound.Enabled = false;
            this.btnUpdateOutbound.Location = new System.Drawing.Point(117, 275);
            this.btnUpdateOutbound.Name = "btnUpdateOutbound";
            this.btnUpdateOutbound.Size = new System.Drawing.Size(167, 23);
            this.btnUpdateOutbound.TabIndex = 16;
            this.btnUpdateOutbound.Text = "Update Configuration";
            this.btnUpdateOutbound.UseVisualStyleBackColor = true;
            this.btnUpdateOutbound.Click += new System.EventHandler(this.UpdateConfig);
            // 
            // cboDelNotify
            // 
            this.cboDelNotify.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDelNotify.FormattingEnabled = true;
            this.cboDelNotify.Items.AddRange(new object[] {
            "Default",
            "Always",
            "Never"});
            this.cboDelNotify.Location = new System.Drawing.Point(117, 210);
            this.cboDelNotify.Name = "cboDelNotify";
            this.cboDelNotify.Size = new System.Drawing.Size(167, 21);
            this.cboDelNotify.TabIndex = 14;
            // 
            // cboTxEncoding
            // 
            this.cboTxEncoding.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboTxEncoding.FormattingEnabled = true;
            this.cboTxEncoding.Items.AddRange(new object[] {
            "QuotedPrintable",
            "Base64"});
            this.cboTxEncoding.Location = new System.Drawing.Point(117, 176);
            this.cboTxEncoding.Name = "cboTxEncoding";
            this.cboTxEncoding.Size = new System.Drawing.Size(167, 21);
            this.cboTxEncoding.TabIndex = 14;
            // 
            // txtCertEncrypt
            // 
            this.txtCertEncrypt.Location = new System.Drawing.Point(17, 120);
            this.txtCertEncrypt.Name = "txtCertEncrypt";
            this.txtCertEncrypt.Size = new System.Drawing.Size(267, 20);
            this.txtCertEncrypt.TabIndex = 12;
            // 
            // lblCertEncrypt
            // 
            this.lblCertEncrypt.AutoSize = true;
            this.lblCertEncrypt.Location = new System.Drawing.Point(17, 104);
            this.lblCertEncrypt.Name = "lblCertEncrypt";
            this.lblCertEncrypt.Size = new System.Drawing.Size(176, 13);
            this.lblCertEncrypt.TabIndex = 8;
            this.lblCertEncrypt.Text = "Encrypting Certificate Serial Number";
            // 
            // txtCertSign
            // 
            this.txtCertSign.Location = new System.Drawing.Point(17, 80);
            this.txtCertSign.Name = "txtCertSign";
            this.txtCertSign.Size = new System.Drawing.Size(267, 20);
            this.txtCertSign.TabIndex = 11;
            // 
            // lblDelNotify
            // 
            this.lblDelNotify.AutoSize = true;
            this.lblDelNotify.Location = new System.Drawing.Point(17, 210);
            this.lblDelNotify.Name = "lblDelNotify";
            this.lblDelNotify.Size = new System.Drawing.Size(101, 13);
            this.lblDelNotify.TabIndex = 10;
            this.lblDelNotify.Text = "Delivery Notification";
            // 
            // lblCertSign
            // 
            this.lblCertSign.AutoSize = true;
            this.lblCertSign.Location = new System.Drawing.Point(17, 64);
            this.lblCertSign.Name = "lblCertSign";
            this.lblCertSign.Size = new System.Drawing.Size(161, 13);
            this.lblCertSign.TabIndex = 7;
            this.lblCertSign.Text = "Signing Certificate Serial Number";
            // 
            // lblTxCoding
            // 
            this.lblTxCoding.AutoSize = true;
            this.lblTxCoding.Location = new System.Drawing.Point(17, 176);
            this.lblTxCoding.Name = "lblTxCoding";
            this.lblTxCoding.Size = new System.Drawing.Size(94, 13);
            this.lblTxCoding.TabIndex = 10;
            this.lblTxCoding.Text = "Transfer Encoding";
            // 
            // lblSmtpProfile
            // 
            this.lblSmtpProfile.AutoSize = true;
            this.lblSmtpProfile.Location = new System.Drawing.Point(17, 19);
            this.lblSmtpProfile.Name = "lblSmtpProfile";
            this.lblSmtpProfile.Size = new System.Drawing.Size(124, 13);
            this.lblSmtpProfile.TabIndex = 9;
            this.lblSmtpProfile.Text = "SMTP Profile to Override";
            // 
            // cboProfileOutbound
            // 
            this.cboProfileOutbound.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboProfileOutbound.FormattingEnabled = true;
            this.cboProfileOutbound.Location = new System.Drawing.Point(17, 38);
            this.cboProfileOutbound.Name = "cboProfileOutbound";
            this.cboProfileOutbound.Size = new System.Drawing.Size(267, 21);
            this.cboProfileOutbound.TabIndex = 6;
            this.cboProfileOutbound.SelectedIndexChanged += new System.EventHandler(this.cboProfile_SelectedIndexChanged);
            // 
            // tbIn
            // 
            this.tbIn.Controls.Add(this.chkTryMatch);
            this.tbIn.Controls.Add(this.chkVerpDecode);
            this.tbIn.Controls.Add(this.chkPromoteCCBCC);
            this.tbIn.Controls.Add(this.btnRefreshInbound);
            this.tbIn.Controls.Add(this.btnUpdateInbound);
            this.tbIn.Controls.Add(this.lblPopProfile);
            this.tbIn.Controls.Add(this.cboProfileInbound);
            this.tbIn.Location = new System.Drawing.Point(4, 22);
            this.tbIn.Name = "tbIn";
            this.tbIn.Padding = new System.Windows.Forms.Padding(3);
            this.tbIn.Size = new System.Drawing.Size(302, 316);
            this.tbIn.TabIndex = 1;
            this.tbIn.Text = "Inbound";
            this.tbIn.UseVisualStyleBackColor = true;
            // 
            // chkTryMatch
            // 
            this.chkTryMatch.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            this.chkTryMatch.AutoSize = true;
            this.chkTryMatch.Location = new System.Drawing.Point(18, 112);
            this.chkTryMatch.Name = "chkTryMatch";
            this.chkTryMatch.Size = new System.Drawing.Size(120, 17);
            this.chkTryMatch.TabIndex = 21;
            this.chkTryMatch.Text = "Try Match Outgoing";
            this.chkTryMatch.UseVisualStyleBackColor = true;
            this.chkTryMatch.Visible = false;
            // 
            // chkVerpDecode
            // 
            this.chkVerpDecode.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            this.chkVerpDecode.AutoSize = true;
            this.chkVerpDecode.Location = new System.Drawing.Point(18, 89);
            this.chkVerpDecode.Name = "chkVerpDecode";
            this.chkVerpDecode.Size = new System.Drawing.Size(96, 17);
            this.chkVerpDecode.TabIndex = 21;
            this.chkVerpDecode.Text = "VERP Decode";
            this.chkVerpDecode.UseVisualStyleBackColor = true;
            // 
            // chkPromoteCCBCC
            // 
            this.chkPromoteCCBCC.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            this.chkPromoteCCBCC.AutoSize = true;
            this.chkPromoteCCBCC.Location = new System.Drawing.Point(18, 66);
            this.chkPromoteCCBCC.Name = "chkPromoteCCBCC";
            this.chkPromoteCCBCC.Size = new System.Drawing.Size(134, 17);
            this.chkPromoteCCBCC.TabIndex = 21;
            this.chkPromoteCCBCC.Text = "Promote CC, BCC > To";
            this.chkPromoteCCBCC.UseVisualStyleBackColor = true;
            // 
            // btnRefreshInbound
            // 
            this.btnRefreshInbound.Location = new System.Drawing.Point(231, 9);
            this.btnRefreshInbound.Name = "btnRefreshInbound";
            this.btnRefreshInbound.Size = new System.Drawing.Size(54, 23);
            this.btnRefreshInbound.TabIndex = 19;
            this.btnRefreshInbound.Text = "Refresh";
            this.btnRefreshInbound.UseVisualStyleBackColor = true;
            this.btnRefreshInbound.Click += new System.EventHandler(this.btnRefreshInbound_Click);
            // 
            // btnUpdateInbound
            // 
            this.btnUpdateInbound.Enabled = false;
            this.btnUpdateInbound.Location = new System.Drawing.Point(117, 275);
            this.btnUpdateInbound.Name = "btnUpdateInbound";
            this.btnUpdateInbound.Size = new System.Drawing.Size(168, 23);
            this.btnUpdateInbound.TabIndex = 20;
            this.btnUpdateInbound.Text = "Update Configuration";
            this.btnUpdateInbound.UseVisualStyleBackColor = true;
            this.btnUpdateInbound.Click += new System.EventHandler(this.UpdateConfig);
            // 
            // lblPopProfile
            // 
            this.lblPopProfile.AutoSize = true;
            this.lblPopProfile.Location = new System.Drawing.Point(18, 19);
            this.lblPopProfile.Name = "lblPopProfile";
            this.lblPopProfile.Size = new System.Drawing.Size(122, 13);
            this.lblPopProfile.TabIndex = 18;
            this.lblPopProfile.Text = "POP3 Profile to Override";
            // 
            // cboProfileInbound
            // 
            this.cboProfileInbound.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboProfileInbound.FormattingEnabled = true;
            this.cboProfileInbound.Location = new System.Drawing.Point(18, 38);
            this.cboProfileInbound.Name = "cboProfileInbound";
            this.cboProfileInbound.Size = new System.Drawing.Size(267, 21);
            this.cboProfileInbound.TabIndex = 17;
            this.cboProfileInbound.SelectedIndexChanged += new System.EventHandler(this.cboProfile_SelectedIndexChanged);
            // 
            // tbLicense
            // 
            this.tbLicense.Controls.Add(this.btnUpdateLicense);
            this.tbLicense.Controls.Add(this.txtLicense);
            this.tbLicense.Controls.Add(this.lblLicense);
            this.tbLicense.Controls.Add(this.txtOrgId);
            this.tbLicense.Controls.Add(this.lblOrgId);
            this.tbLicense.Controls.Add(this.lblOrgName);
            this.tbLicense.Controls.Add(this.cboOrganization);
            this.tbLicense.Location = new System.Drawing.Point(4, 22);
            this.tbLicense.Name = "tbLicense";
            this.tbLicense.Padding = new System.Windows.Forms.Padding(3);
            this.tbLicense.Size = new System.Drawing.Size(302, 316);
            this.tbLicense.TabIndex = 2;
            this.tbLicense.Text = "License";
            this.tbLicense.UseVisualStyleBackColor = true;
            // 
            // btnUpdateLicense
            // 
            this.btnUpdateLicense.Enabled = false;
            this.btnUpdateLicense.Location = new System.Drawing.Point(112, 275);
            this.btnUpdateLicense.Name = "btnUpdateLicense";
            this.btnUpdateLicense.Size = new System.Drawing.Size(173, 23);
            this.btnUpdateLicense.TabIndex = 23;
            this.btnUpdateLicense.Text = "Update Configuration";
            this.btnUpdateLicense.UseVisualStyleBackColor = true;
            this.btnUpdateLicense.Click += new System.EventHandler(this.btnUpdateLicense_Click);
            // 
            // txtLicense
            // 
            this.txtLicense.Location = new System.Drawing.Point(18, 133);
            this.txtLicense.Name = "txtLicense";
            this.txtLicense.Size = new System.Drawing.Size(267, 20);
            this.txtLicense.TabIndex = 22;
            this.txtLicense.TextChanged += new System.EventHandler(this.txtLicense_TextChanged);
            // 
            // lblLicense
            // 
            this.lblLicense.AutoSize = true;
            this.lblLicense.Location = new System.Drawing.Point(18, 117);
            this.lblLicense.Name = "lblLicense";
            this.lblLicense.Size = new System.Drawing.Size(65, 13);
            this.lblLicense.TabIndex = 19;
            this.lblLicense.Text = "License Key";
            // 
            // txtOrgId
            // 
            this.txtOrgId.Location = new System.Drawing.Point(18, 86);
            this.txtOrgId.Name = "txtOrgId";
            this.txtOrgId.ReadOnly = true;
            this.txtOrgId.Size = new System.Drawing.Size(267, 20);
            this.txtOrgId.TabIndex = 21;
            // 
            // lblOrgId
            // 
            this.lblOrgId.AutoSize = true;
            this.lblOrgId.Location = new System.Drawing.Point(18, 70);
            this.lblOrgId.Name = "lblOrgId";
            this.lblOrgId.Size = new System.Drawing.Size(75, 13);
            this.lblOrgId.TabIndex = 18;
            this.lblOrgId.Text = "OrganizationId";
            // 
            // lblOrgName
            // 
            this.lblOrgName.AutoSize = true;
            this.lblOrgName.Location = new System.Drawing.Point(18, 19);
            this.lblOrgName.Name = "lblOrgName";
            this.lblOrgName.Size = new System.Drawing.Size(97, 13);
            this.lblOrgName.TabIndex = 20;
            this.lblOrgName.Text = "Organization Name";
            // 
            // cboOrganization
            // 
            this.cboOrganization.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboOrganization.FormattingEnabled = true;
            this.cboOrganization.Location = new System.Drawing.Point(18, 38);
            this.cboOrganization.Name = "cboOrganization";
            this.cboOrganization.Size = new System.Drawing.Size(267, 21);
            this.cboOrganization.TabIndex = 17;
            this.cboOrganization.SelectedIndexChanged += new System.EventHandler(this.cboOrganization_SelectedIndexChanged);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(338, 371);
            this.Controls.Add(this.tbDirection);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "RALVOVEL2011 Email Provider Configurator";
            this.tbDirection.ResumeLayout(false);
            this.tbOut.ResumeLayout(false);
            this.tbOut.PerformLayout();
            this.tbIn.ResumeLayout(false);
            this.tbIn.PerformLayout();
            this.tbLicense.ResumeLayout(false);
            this.tbLicense.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TabControl tbDirection;
        private System.Windows.Forms.TabPage tbOut;
        private System.Windows.Forms.Button btnRefreshOutbound;
        private System.Windows.Forms.Button btnUpdateOutbound;
        private System.Windows.Forms.ComboBox cboTxEncoding;
        private System.Windows.Forms.TextBox txtCertEncrypt;
        private System.Windows.Forms.Label lblCertEncrypt;
        private System.Windows.Forms.TextBox txtCertSign;
        private System.Windows.Forms.Label lblCertSign;
        private System.Windows.Forms.Label lblTxCoding;
        private System.Windows.Forms.Label lblSmtpProfile;
        private System.Windows.Forms.ComboBox cboProfileOutbound;
        private System.Windows.Forms.TabPage tbIn;
        private System.Windows.Forms.Button btnRefreshInbound;
        private System.Windows.Forms.Button btnUpdateInbound;
        private System.Windows.Forms.Label lblPopProfile;
        private System.Windows.Forms.ComboBox cboProfileInbound;
        private System.Windows.Forms.TabPage tbLicense;
        private System.Windows.Forms.Button btnUpdateLicense;
        private System.Windows.Forms.TextBox txtLicense;
        private System.Windows.Forms.Label lblLicense;
        private System.Windows.Forms.TextBox txtOrgId;
        private System.Windows.Forms.Label lblOrgId;
        private System.Windows.Forms.Label lblOrgName;
        private System.Windows.Forms.ComboBox cboOrganization;
        private System.Windows.Forms.CheckBox chkPromoteCCBCC;
        private System.Windows.Forms.ComboBox cboBodyType;
        private System.Windows.Forms.Label lblBodyType;
        private System.Windows.Forms.CheckBox chkReplyTo;
        private System.Windows.Forms.Label lblDelNotify;
        private System.Windows.Forms.ComboBox cboDelNotify;
        private System.Windows.Forms.CheckBox chkVerp;
        private System.Windows.Forms.CheckBox chkVerpDecode;
        private System.Windows.Forms.CheckBox chkTryMatch;
    }
}
