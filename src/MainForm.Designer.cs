using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System;

public sealed partial class MainForm : Form
{
    #region Code
    private Button btnClose;

    private Button btnInternet;
    private ListView lvResult;
    private ColumnHeader FromColumn;
    private ColumnHeader MaxRttColumn;
    private ColumnHeader ToColumn;
    private ColumnHeader MinRttColumn;
    private ColumnHeader StateColumn;
    private ColumnHeader AppColumn;

    private ColumnHeader InboundColumn;
    private ColumnHeader PName;
    private BackgroundWorker btsCollect;

    private StatusStrip sts;
    private ToolStripProgressBar tsProgress;

    private ColumnHeader AverageRttColumn;
    private ColumnHeader CurrentRttColumn;
    private ToolStripStatusLabel tslProgress;

    private TextBox txtsvrip;
    private ColumnHeader OutboundColumn;
    private GroupBox gbBandwidth;
    private Label lbBandwidth;
    private ToolTip ttIT;
    private MenuStrip ms;
    private ToolStripMenuItem cmsConnections;
    private ToolStripMenuItem cmsEstabl;
    private ToolStripMenuItem cmsTWai;
    private ToolStripMenuItem cmsSynSnt;
    private ToolStripMenuItem cmsFWai1;
    private ToolStripMenuItem cmsClosing;
    private ToolStripMenuItem cmsCWai;
    private ToolStripMenuItem cmsSynRcv;
    private ToolStripMenuItem cmsLAck;
    private ToolStripMenuItem cmsDeleteTcb;
    private ToolStripMenuItem cmsListening;
    private ToolStripMenuItem cmsClosed;
    private CheckBox chkAuto;
    private Timer tmrRefresh;
    #endregion

    private IContainer components = null;


    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.btnClose = new System.Windows.Forms.Button();
        this.btnInternet = new System.Windows.Forms.Button();
        this.lvResult = new System.Windows.Forms.ListView();
        this.PName = new System.Windows.Forms.ColumnHeader();
        this.AppColumn = new System.Windows.Forms.ColumnHeader();
        this.StateColumn = new System.Windows.Forms.ColumnHeader();
        this.FromColumn = new System.Windows.Forms.ColumnHeader();
        this.ToColumn = new System.Windows.Forms.ColumnHeader();
        this.MaxRttColumn = new System.Windows.Forms.ColumnHeader();
        this.MinRttColumn = new System.Windows.Forms.ColumnHeader();
        this.AverageRttColumn = new System.Windows.Forms.ColumnHeader();
        this.CurrentRttColumn = new System.Windows.Forms.ColumnHeader();
        this.InboundColumn = new System.Windows.Forms.ColumnHeader();
        this.OutboundColumn = new System.Windows.Forms.ColumnHeader();
        this.btsCollect = new System.ComponentModel.BackgroundWorker();
        this.sts = new System.Windows.Forms.StatusStrip();
        this.tslProgress = new System.Windows.Forms.ToolStripStatusLabel();
        this.tsProgress = new System.Windows.Forms.ToolStripProgressBar();
        this.txtsvrip = new System.Windows.Forms.TextBox();
        this.gbBandwidth = new System.Windows.Forms.GroupBox();
        this.lbBandwidth = new System.Windows.Forms.Label();
        this.ttIT = new System.Windows.Forms.ToolTip(this.components);
        this.ms = new System.Windows.Forms.MenuStrip();
        this.cmsConnections = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsEstabl = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsListening = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsClosed = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsSynSnt = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsSynRcv = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsFWai1 = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsCWai = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsClosing = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsLAck = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsTWai = new System.Windows.Forms.ToolStripMenuItem();
        this.cmsDeleteTcb = new System.Windows.Forms.ToolStripMenuItem();
        this.chkAuto = new System.Windows.Forms.CheckBox();
        this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
        this.sts.SuspendLayout();
        this.gbBandwidth.SuspendLayout();
        this.ms.SuspendLayout();
        this.SuspendLayout();
        // 
        // btnClose
        // 
        this.btnClose.Font = new System.Drawing.Font("Verdana", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.btnClose.Location = new System.Drawing.Point(27, 46);
        this.btnClose.Margin = new System.Windows.Forms.Padding(4);
        this.btnClose.Name = "btnClose";
        this.btnClose.Size = new System.Drawing.Size(100, 28);
        this.btnClose.TabIndex = 0;
        this.btnClose.Text = "Close";
        this.btnClose.UseVisualStyleBackColor = true;
        this.btnClose.Click += new System.EventHandler(btnClose_Click);
        // 
        // btnInternet
        // 
        this.btnInternet.Font = new System.Drawing.Font("Verdana", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.btnInternet.Location = new System.Drawing.Point(184, 46);
        this.btnInternet.Margin = new System.Windows.Forms.Padding(4);
        this.btnInternet.Name = "btnInternet";
        this.btnInternet.Size = new System.Drawing.Size(100, 28);
        this.btnInternet.TabIndex = 2;
        this.btnInternet.Text = "DNS";
        this.btnInternet.UseVisualStyleBackColor = true;
        this.btnInternet.Click += new System.EventHandler(btnInternet_Click);
        // 
        // lvResult
        // 
        this.lvResult.AllowColumnReorder = true;
        this.lvResult.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
        this.lvResult.BackColor = System.Drawing.Color.AliceBlue;
        this.lvResult.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.PName,
            this.AppColumn,
            this.StateColumn,
            this.FromColumn,
            this.ToColumn,
            this.MaxRttColumn,
            this.MinRttColumn,
            this.AverageRttColumn,
            this.CurrentRttColumn,
            this.InboundColumn,
            this.OutboundColumn});
        this.lvResult.Font = new System.Drawing.Font("Verdana", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lvResult.FullRowSelect = true;
        this.lvResult.Location = new System.Drawing.Point(3, 87);
        this.lvResult.Margin = new System.Windows.Forms.Padding(4);
        this.lvResult.MultiSelect = false;
        this.lvResult.Name = "lvResult";
        this.lvResult.ShowItemToolTips = true;
        this.lvResult.Size = new System.Drawing.Size(1575, 527);
        this.lvResult.TabIndex = 1;
        this.lvResult.UseCompatibleStateImageBehavior = false;
        this.lvResult.View = System.Windows.Forms.View.Details;
        this.lvResult.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(lvResult_ColumnClick);
        this.lvResult.MouseMove += new System.Windows.Forms.MouseEventHandler(lvResult_MouseMove);
        // 
        // PName
        // 
        this.PName.Text = "Process";
        this.PName.Width = 150;
        // 
        // AppColumn
        // 
        this.AppColumn.Text = "Application";
        this.AppColumn.Width = 218;
        // 
        // StateColumn
        // 
        this.StateColumn.Text = "State";
        this.StateColumn.Width = 90;
        // 
        // FromColumn
        // 
        this.FromColumn.Text = "From IP/Port";
        this.FromColumn.Width = 140;
        // 
        // ToColumn
        // 
        this.ToColumn.Text = "To IP/Port";
        this.ToColumn.Width = 140;
        // 
        // MaxRttColumn
        // 
        this.MaxRttColumn.Text = "Max RTT";
        this.MaxRttColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.MaxRttColumn.Width = 140;
        // 
        // MinRttColumn
        // 
        this.MinRttColumn.Text = "Min RTT";
        this.MinRttColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.MinRttColumn.Width = 140;
        // 
        // AverageRttColumn
        // 
        this.AverageRttColumn.Text = "Average RTT";
        this.AverageRttColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.AverageRttColumn.Width = 140;
        // 
        // CurrentRttColumn
        // 
        this.CurrentRttColumn.Text = "Current RTT";
        this.CurrentRttColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.CurrentRttColumn.Width = 140;
        // 
        // InboundColumn
        // 
        this.InboundColumn.Text = "Inbound Throughput";
        this.InboundColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.InboundColumn.Width = 150;
        // 
        // OutboundColumn
        // 
        this.OutboundColumn.Text = "Outbound Throughput";
        this.OutboundColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.OutboundColumn.Width = 150;
        // 
        // btsCollect
        // 
        this.btsCollect.DoWork += new System.ComponentModel.DoWorkEventHandler((o,e) => {
            int job = (int)e.Argument;

            if (job == 1)
            {
                ControlExtensions.InvokeSafe(btnInternet, () => { lvResult.Enabled = false; });

                LoadConnections();

                ControlExtensions.InvokeSafe(btnInternet, EnableResultList);
            }

            if (job == 2)
            {
                StartProbe();
            }
        });
        // 
        // sts
        // 
        this.sts.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
        this.sts.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tslProgress,
            this.tsProgress});
        this.sts.Location = new System.Drawing.Point(0, 620);
        this.sts.Name = "sts";
        this.sts.Padding = new System.Windows.Forms.Padding(1, 0, 19, 0);
        this.sts.Size = new System.Drawing.Size(1582, 26);
        this.sts.TabIndex = 3;
        this.sts.Text = "sts";
        // 
        // tslProgress
        // 
        this.tslProgress.Name = "tslProgress";
        this.tslProgress.Size = new System.Drawing.Size(43, 21);
        this.tslProgress.Text = "Ready";
        // 
        // tsProgress
        // 
        this.tsProgress.AutoSize = false;
        this.tsProgress.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
        this.tsProgress.Name = "tsProgress";
        this.tsProgress.Size = new System.Drawing.Size(800, 20);
        this.tsProgress.Step = 1;
        // 
        // txtsvrip
        // 
        this.txtsvrip.Font = new System.Drawing.Font("Verdana", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.txtsvrip.Location = new System.Drawing.Point(292, 48);
        this.txtsvrip.Margin = new System.Windows.Forms.Padding(4);
        this.txtsvrip.Name = "txtsvrip";
        this.txtsvrip.Size = new System.Drawing.Size(224, 25);
        this.txtsvrip.TabIndex = 4;
        // 
        // gbBandwidth
        // 
        this.gbBandwidth.AutoSize = true;
        this.gbBandwidth.Controls.Add(this.lbBandwidth);
        this.gbBandwidth.Font = new System.Drawing.Font("Verdana", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.gbBandwidth.Location = new System.Drawing.Point(1139, 27);
        this.gbBandwidth.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
        this.gbBandwidth.Name = "gbBandwidth";
        this.gbBandwidth.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
        this.gbBandwidth.Size = new System.Drawing.Size(395, 58);
        this.gbBandwidth.TabIndex = 6;
        this.gbBandwidth.TabStop = false;
        this.gbBandwidth.Text = "Total Bandwidth";
        // 
        // lbBandwidth
        // 
        this.lbBandwidth.AutoSize = true;
        this.lbBandwidth.Location = new System.Drawing.Point(17, 18);
        this.lbBandwidth.Name = "lbBandwidth";
        this.lbBandwidth.Size = new System.Drawing.Size(0, 19);
        this.lbBandwidth.TabIndex = 0;
        // 
        // ttIT
        // 
        this.ttIT.AutoPopDelay = 5000;
        this.ttIT.InitialDelay = 300;
        this.ttIT.ReshowDelay = 300;
        this.ttIT.ShowAlways = true;
        this.ttIT.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
        this.ttIT.ToolTipTitle = "Legend";
        // 
        // ms
        // 
        this.ms.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
        this.ms.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmsConnections});
        this.ms.Location = new System.Drawing.Point(0, 0);
        this.ms.Name = "ms";
        this.ms.Padding = new System.Windows.Forms.Padding(5, 2, 0, 2);
        this.ms.Size = new System.Drawing.Size(1582, 28);
        this.ms.TabIndex = 7;
        this.ms.Text = "menuStrip1";
        // 
        // cmsConnections
        // 
        this.cmsConnections.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmsEstabl,
            this.cmsListening,
            this.cmsClosed,
            this.cmsSynSnt,
            this.cmsSynRcv,
            this.cmsFWai1,
            this.cmsCWai,
            this.cmsClosing,
            this.cmsLAck,
            this.cmsTWai,
            this.cmsDeleteTcb});
        this.cmsConnections.Name = "cmsConnections";
        this.cmsConnections.Size = new System.Drawing.Size(81, 24);
        this.cmsConnections.Text = "Connections";
        // 
        // cmsEstabl
        // 
        this.cmsEstabl.Checked = true;
        this.cmsEstabl.CheckOnClick = true;
        this.cmsEstabl.CheckState = System.Windows.Forms.CheckState.Checked;
        this.cmsEstabl.Name = "cmsEstabl";
        this.cmsEstabl.Size = new System.Drawing.Size(179, 24);
        this.cmsEstabl.Text = "ESTABLISHED";
        // 
        // cmsListening
        // 
        this.cmsListening.CheckOnClick = true;
        this.cmsListening.Name = "cmsListening";
        this.cmsListening.Size = new System.Drawing.Size(179, 24);
        this.cmsListening.Text = "LISTENING";
        // 
        // cmsClosed
        // 
        this.cmsClosed.CheckOnClick = true;
        this.cmsClosed.Name = "cmsClosed";
        this.cmsClosed.Size = new System.Drawing.Size(179, 24);
        this.cmsClosed.Text = "CLOSED";
        // 
        // cmsSynSnt
        // 
        this.cmsSynSnt.CheckOnClick = true;
        this.cmsSynSnt.Name = "cmsSynSnt";
        this.cmsSynSnt.Size = new System.Drawing.Size(179, 24);
        this.cmsSynSnt.Text = "SYN_SENT";
        // 
        // cmsSynRcv
        // 
        this.cmsSynRcv.CheckOnClick = true;
        this.cmsSynRcv.Name = "cmsSynRcv";
        this.cmsSynRcv.Size = new System.Drawing.Size(179, 24);
        this.cmsSynRcv.Text = "SYN_RECEIVED";
        // 
        // cmsFWai1
        // 
        this.cmsFWai1.CheckOnClick = true;
        this.cmsFWai1.Name = "cmsFWai1";
        this.cmsFWai1.Size = new System.Drawing.Size(179, 24);
        this.cmsFWai1.Text = "FIN_WAIT_1";
        // 
        // cmsCWai
        // 
        this.cmsCWai.CheckOnClick = true;
        this.cmsCWai.Name = "cmsCWai";
        this.cmsCWai.Size = new System.Drawing.Size(179, 24);
        this.cmsCWai.Text = "CLOSE_WAIT";
        // 
        // cmsClosing
        // 
        this.cmsClosing.CheckOnClick = true;
        this.cmsClosing.Name = "cmsClosing";
        this.cmsClosing.Size = new System.Drawing.Size(179, 24);
        this.cmsClosing.Text = "CLOSING";
        // 
        // cmsLAck
        // 
        this.cmsLAck.CheckOnClick = true;
        this.cmsLAck.Name = "cmsLAck";
        this.cmsLAck.Size = new System.Drawing.Size(179, 24);
        this.cmsLAck.Text = "LAST_ACK";
        // 
        // cmsTWai
        // 
        this.cmsTWai.CheckOnClick = true;
        this.cmsTWai.Name = "cmsTWai";
        this.cmsTWai.Size = new System.Drawing.Size(179, 24);
        this.cmsTWai.Text = "TIME_WAIT";
        // 
        // cmsDeleteTcb
        // 
        this.cmsDeleteTcb.CheckOnClick = true;
        this.cmsDeleteTcb.Name = "cmsDeleteTcb";
        this.cmsDeleteTcb.Size = new System.Drawing.Size(179, 24);
        this.cmsDeleteTcb.Text = "DELETE_TCB";
        // 
        // chkAuto
        // 
        this.chkAuto.AutoSize = true;
        this.chkAuto.Location = new System.Drawing.Point(615, 48);
        this.chkAuto.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
        this.chkAuto.Name = "chkAuto";
        this.chkAuto.Size = new System.Drawing.Size(113, 21);
        this.chkAuto.TabIndex = 8;
        this.chkAuto.Text = "Auto Refresh";
        this.chkAuto.UseVisualStyleBackColor = true;
        this.chkAuto.CheckedChanged += new System.EventHandler(chkAuto_CheckedChanged);
        this.chkAuto.MouseEnter += new System.EventHandler(chkAuto_MouseEnter);
        // 
        // tmrRefresh
        // 
        this.tmrRefresh.Interval = 10000;
        this.tmrRefresh.Tick += new System.EventHandler(onTimerTicked);
        // 
        // Form1
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
        this.ClientSize = new System.Drawing.Size(1582, 646);
        this.Controls.Add(this.chkAuto);
        this.Controls.Add(this.gbBandwidth);
        this.Controls.Add(this.txtsvrip);
        this.Controls.Add(this.sts);
        this.Controls.Add(this.ms);
        this.Controls.Add(this.lvResult);
        this.Controls.Add(this.btnInternet);
        this.Controls.Add(this.btnClose);
        this.Margin = new System.Windows.Forms.Padding(4);
        this.Name = "Form1";
        this.Text = "Network Latency Inspector";
        this.Load += new System.EventHandler(onLoad);
        this.Resize += new System.EventHandler((o,e) => {
            tsProgress.Width = lvResult.Width - tslProgress.Width - 20;
        });
        this.sts.ResumeLayout(false);
        this.sts.PerformLayout();
        this.gbBandwidth.ResumeLayout(false);
        this.gbBandwidth.PerformLayout();
        this.ms.ResumeLayout(false);
        this.ms.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private void EnableResultList()
    {
        lvResult.Enabled = true;
    }
}
