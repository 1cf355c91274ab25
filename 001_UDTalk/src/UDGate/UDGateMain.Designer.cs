using System;
using System.Data;
using System.Collections.Generic;
using System.Windows.Forms;


namespace UDGate
{
    partial class UDGateMain
    {
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public System.Data.DataSet dataSet1;
        public System.Data.DataTable dataTable1;
        public System.Data.DataTable dataTable2;
        private System.Data.DataColumn dataColumn1;
        private System.Data.DataColumn dataColumn2;
        private System.Data.DataColumn dataColumn3;
        private System.Data.DataColumn dataColumn4;
        private System.Data.DataColumn dataColumn5;
        public MenuStrip MainMenu;
        private ToolStripMenuItem CommMenu;
        private ToolStripMenuItem CommOn;
        private ToolStripMenuItem CommOff;
        private Label label1;
        private Button JoinRoom;
        private ListBox UDtalkServerList;
        private System.Data.DataColumn dataColumn6;
        private GroupBox groupBox1;
        private TextBox DefUserName;
        private Label label2;
        private PictureBox pictureBox1;
        private Panel ColorPanel;
        private ColorDialog colorDialog1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel StatusText;
        private TextBox Password;
        private Label label3;
        private ToolStripStatusLabel CommStatus;
        private Button ByeRoom;
        private ListBox RecvList;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.MainMenu = new System.Windows.Forms.MenuStrip();
            this.CommMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.CommOn = new System.Windows.Forms.ToolStripMenuItem();
            this.CommOff = new System.Windows.Forms.ToolStripMenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.JoinRoom = new System.Windows.Forms.Button();
            this.UDtalkServerList = new System.Windows.Forms.ListBox();
            this.dataSet1 = new System.Data.DataSet();
            this.dataTable1 = new System.Data.DataTable();
            this.dataColumn1 = new System.Data.DataColumn();
            this.dataColumn2 = new System.Data.DataColumn();
            this.dataColumn3 = new System.Data.DataColumn();
            this.dataTable2 = new System.Data.DataTable();
            this.dataColumn4 = new System.Data.DataColumn();
            this.dataColumn6 = new System.Data.DataColumn();
            this.dataColumn5 = new System.Data.DataColumn();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.Password = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.ColorPanel = new System.Windows.Forms.Panel();
            this.DefUserName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.colorDialog1 = new System.Windows.Forms.ColorDialog();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.CommStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.StatusText = new System.Windows.Forms.ToolStripStatusLabel();
            this.ByeRoom = new System.Windows.Forms.Button();
            this.RecvList = new System.Windows.Forms.ListBox();
            this.MainMenu.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataSet1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataTable1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataTable2)).BeginInit();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // MainMenu
            // 
            this.MainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.CommMenu});
            this.MainMenu.Location = new System.Drawing.Point(0, 0);
            this.MainMenu.Name = "MainMenu";
            this.MainMenu.Padding = new System.Windows.Forms.Padding(10, 3, 0, 3);
            this.MainMenu.Size = new System.Drawing.Size(1243, 33);
            this.MainMenu.TabIndex = 0;
            this.MainMenu.Text = "menuStrip1";
            // 
            // CommMenu
            // 
            this.CommMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.CommOn,
            this.CommOff});
            this.CommMenu.Name = "CommMenu";
            this.CommMenu.Size = new System.Drawing.Size(149, 27);
            this.CommMenu.Text = "ITBCとの接続(&I)";
            // 
            // CommOn
            // 
            this.CommOn.Name = "CommOn";
            this.CommOn.Size = new System.Drawing.Size(198, 28);
            this.CommOn.Text = "通信ON(&N)";
            this.CommOn.Click += new System.EventHandler(this.CommOn_Click);
            // 
            // CommOff
            // 
            this.CommOff.Name = "CommOff";
            this.CommOff.Size = new System.Drawing.Size(198, 28);
            this.CommOff.Text = "通信OFF(&F)";
            this.CommOff.Click += new System.EventHandler(this.CommOff_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(25, 54);
            this.label1.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(104, 18);
            this.label1.TabIndex = 2;
            this.label1.Text = "UDtalkルーム";
            // 
            // JoinRoom
            // 
            this.JoinRoom.Location = new System.Drawing.Point(28, 182);
            this.JoinRoom.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.JoinRoom.Name = "JoinRoom";
            this.JoinRoom.Size = new System.Drawing.Size(138, 44);
            this.JoinRoom.TabIndex = 3;
            this.JoinRoom.Text = "参加";
            this.JoinRoom.UseVisualStyleBackColor = true;
            this.JoinRoom.Click += new System.EventHandler(this.JoinRoom_Click);
            // 
            // UDtalkServerList
            // 
            this.UDtalkServerList.ItemHeight = 18;
            this.UDtalkServerList.Location = new System.Drawing.Point(28, 76);
            this.UDtalkServerList.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.UDtalkServerList.Name = "UDtalkServerList";
            this.UDtalkServerList.Size = new System.Drawing.Size(276, 94);
            this.UDtalkServerList.Sorted = true;
            this.UDtalkServerList.TabIndex = 4;
            this.UDtalkServerList.SelectedIndexChanged += new System.EventHandler(this.UDtalkServerList_SelectedIndexChanged);
            // 
            // dataSet1
            // 
            this.dataSet1.DataSetName = "NewDataSet";
            this.dataSet1.Tables.AddRange(new System.Data.DataTable[] {
            this.dataTable1,
            this.dataTable2});
            // 
            // dataTable1
            // 
            this.dataTable1.Columns.AddRange(new System.Data.DataColumn[] {
            this.dataColumn1,
            this.dataColumn2,
            this.dataColumn3});
            this.dataTable1.Constraints.AddRange(new System.Data.Constraint[] {
            new System.Data.UniqueConstraint("Constraint1", new string[] {
                        "ID"}, true)});
            this.dataTable1.PrimaryKey = new System.Data.DataColumn[] {
        this.dataColumn1};
            this.dataTable1.TableName = "User";
            // 
            // dataColumn1
            // 
            this.dataColumn1.AllowDBNull = false;
            this.dataColumn1.ColumnName = "ID";
            // 
            // dataColumn2
            // 
            this.dataColumn2.ColumnName = "IP";
            // 
            // dataColumn3
            // 
            this.dataColumn3.ColumnName = "UserName";
            // 
            // dataTable2
            // 
            this.dataTable2.Columns.AddRange(new System.Data.DataColumn[] {
            this.dataColumn4,
            this.dataColumn6,
            this.dataColumn5});
            this.dataTable2.Constraints.AddRange(new System.Data.Constraint[] {
            new System.Data.UniqueConstraint("Constraint1", new string[] {
                        "UUID"}, true)});
            this.dataTable2.PrimaryKey = new System.Data.DataColumn[] {
        this.dataColumn4};
            this.dataTable2.TableName = "OutputText";
            // 
            // dataColumn4
            // 
            this.dataColumn4.AllowDBNull = false;
            this.dataColumn4.Caption = "UUID";
            this.dataColumn4.ColumnName = "UUID";
            // 
            // dataColumn6
            // 
            this.dataColumn6.ColumnName = "Phase";
            // 
            // dataColumn5
            // 
            this.dataColumn5.Caption = "Texts";
            this.dataColumn5.ColumnName = "Texts";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.Password);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.ColorPanel);
            this.groupBox1.Controls.Add(this.DefUserName);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Location = new System.Drawing.Point(330, 37);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.groupBox1.Size = new System.Drawing.Size(287, 197);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "トークオプション";
            // 
            // Password
            // 
            this.Password.Location = new System.Drawing.Point(100, 102);
            this.Password.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.Password.Name = "Password";
            this.Password.PasswordChar = '*';
            this.Password.Size = new System.Drawing.Size(177, 25);
            this.Password.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(15, 105);
            this.label3.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(79, 18);
            this.label3.TabIndex = 4;
            this.label3.Text = "パスワード";
            // 
            // ColorPanel
            // 
            this.ColorPanel.BackColor = System.Drawing.Color.Black;
            this.ColorPanel.Location = new System.Drawing.Point(232, 53);
            this.ColorPanel.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.ColorPanel.Name = "ColorPanel";
            this.ColorPanel.Size = new System.Drawing.Size(45, 28);
            this.ColorPanel.TabIndex = 3;
            this.ColorPanel.Click += new System.EventHandler(this.ColorPanel_Click);
            this.ColorPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.ColorPanel_Paint);
            // 
            // DefUserName
            // 
            this.DefUserName.Location = new System.Drawing.Point(18, 53);
            this.DefUserName.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.DefUserName.Name = "DefUserName";
            this.DefUserName.Size = new System.Drawing.Size(204, 25);
            this.DefUserName.TabIndex = 2;
            this.DefUserName.Text = "UDGate";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 30);
            this.label2.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(62, 18);
            this.label2.TabIndex = 1;
            this.label2.Text = "初期値";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::UDGate.Properties.Resources.WS0000001;
            this.pictureBox1.Location = new System.Drawing.Point(28, 242);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(600, 114);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 6;
            this.pictureBox1.TabStop = false;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.CommStatus,
            this.StatusText});
            this.statusStrip1.Location = new System.Drawing.Point(0, 368);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(1243, 28);
            this.statusStrip1.TabIndex = 7;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // CommStatus
            // 
            this.CommStatus.BackColor = System.Drawing.Color.Bisque;
            this.CommStatus.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.CommStatus.Name = "CommStatus";
            this.CommStatus.Size = new System.Drawing.Size(229, 23);
            this.CommStatus.Text = "ITBC　←×→ トランスポーター";
            // 
            // StatusText
            // 
            this.StatusText.Name = "StatusText";
            this.StatusText.Size = new System.Drawing.Size(67, 23);
            this.StatusText.Text = "Ready.";
            // 
            // ByeRoom
            // 
            this.ByeRoom.Location = new System.Drawing.Point(179, 182);
            this.ByeRoom.Name = "ByeRoom";
            this.ByeRoom.Size = new System.Drawing.Size(124, 43);
            this.ByeRoom.TabIndex = 8;
            this.ByeRoom.Text = "離脱";
            this.ByeRoom.UseVisualStyleBackColor = true;
            this.ByeRoom.Click += new System.EventHandler(this.ByeRoom_Click);
            // 
            // RecvList
            // 
            this.RecvList.FormattingEnabled = true;
            this.RecvList.ItemHeight = 18;
            this.RecvList.Items.AddRange(new object[] {
            "[Start]"});
            this.RecvList.Location = new System.Drawing.Point(636, 47);
            this.RecvList.Name = "RecvList";
            this.RecvList.Size = new System.Drawing.Size(585, 292);
            this.RecvList.TabIndex = 9;
            this.RecvList.DoubleClick += new System.EventHandler(this.RecvList_DoubleClick);
            // 
            // UDGateMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1243, 396);
            this.Controls.Add(this.RecvList);
            this.Controls.Add(this.ByeRoom);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.UDtalkServerList);
            this.Controls.Add(this.JoinRoom);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.MainMenu);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MainMenuStrip = this.MainMenu;
            this.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.Name = "UDGateMain";
            this.Text = "トランスポーター - 未接続";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.UDGateMain_FormClosed);
            this.MainMenu.ResumeLayout(false);
            this.MainMenu.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataSet1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataTable1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataTable2)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
