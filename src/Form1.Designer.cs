namespace JalnoVio
{
    partial class Form1
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            try
            {
                base.Dispose(disposing);
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        #region Vom Komponenten-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.menuStrip1 = new BWSmartClientCore.BWMenuStripCtrl();
            this.raftingContainer = new BWSmartClientCore.BWTransparentRaftingContainer();
            this.statusStrip1 = new BWSmartClientCore.BWStatusStripCtrl();
            this.siSessionInfo = new System.Windows.Forms.ToolStripStatusLabel();
            this.siProcStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.siBusyState = new System.Windows.Forms.ToolStripStatusLabel();
            this.siComState = new System.Windows.Forms.ToolStripStatusLabel();
            this.siCmdBusy = new System.Windows.Forms.ToolStripStatusLabel();
            this.siComBusy = new System.Windows.Forms.ToolStripStatusLabel();
            this.pContent = new BWSmartClientCore.BWContentPane();
            this.toolStrip1 = new BWSmartClientCore.BWToolStripCtrl();
            this.raftingContainer.BottomToolStripPanel.SuspendLayout();
            this.raftingContainer.ContentPanel.SuspendLayout();
            this.raftingContainer.TopToolStripPanel.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            //
            // menuStrip1
            //
            this.menuStrip1.AutoSize = false;
            this.menuStrip1.BackColor = System.Drawing.SystemColors.Control;
            this.menuStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.menuStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.menuStrip1.Size = new System.Drawing.Size(1272, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            //
            // raftingContainer
            //
            //
            // raftingContainer.BottomToolStripPanel
            //
            this.raftingContainer.BottomToolStripPanel.Controls.Add(this.statusStrip1);
            this.raftingContainer.BottomToolStripPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.raftingContainer.BottomToolStripPanel.Location = new System.Drawing.Point(0, 971);
            this.raftingContainer.BottomToolStripPanel.Name = "";
            this.raftingContainer.BottomToolStripPanel.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.raftingContainer.BottomToolStripPanel.RowMargin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.raftingContainer.BottomToolStripPanel.Size = new System.Drawing.Size(1272, 22);
            //
            // raftingContainer.ContentPanel
            //
            this.raftingContainer.ContentPanel.Controls.Add(this.pContent);
            this.raftingContainer.ContentPanel.Size = new System.Drawing.Size(1272, 946);
            this.raftingContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            //
            // raftingContainer.LeftToolStripPanel
            //
            this.raftingContainer.LeftToolStripPanel.Dock = System.Windows.Forms.DockStyle.Left;
            this.raftingContainer.LeftToolStripPanel.Location = new System.Drawing.Point(0, 25);
            this.raftingContainer.LeftToolStripPanel.Name = "";
            this.raftingContainer.LeftToolStripPanel.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.raftingContainer.LeftToolStripPanel.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.raftingContainer.LeftToolStripPanel.RowMargin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.raftingContainer.LeftToolStripPanel.Size = new System.Drawing.Size(0, 946);
            this.raftingContainer.Location = new System.Drawing.Point(0, 0);
            this.raftingContainer.Name = "raftingContainer";
            //
            // raftingContainer.RightToolStripPanel
            //
            this.raftingContainer.RightToolStripPanel.Dock = System.Windows.Forms.DockStyle.Right;
            this.raftingContainer.RightToolStripPanel.Location = new System.Drawing.Point(1272, 25);
            this.raftingContainer.RightToolStripPanel.Name = "";
            this.raftingContainer.RightToolStripPanel.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.raftingContainer.RightToolStripPanel.RowMargin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.raftingContainer.RightToolStripPanel.Size = new System.Drawing.Size(0, 946);
            this.raftingContainer.Size = new System.Drawing.Size(1272, 993);
            this.raftingContainer.TabIndex = 0;
            //
            // raftingContainer.TopToolStripPanel
            //
            this.raftingContainer.TopToolStripPanel.BackColor = System.Drawing.Color.Black;
            this.raftingContainer.TopToolStripPanel.Controls.Add(this.toolStrip1);
            this.raftingContainer.TopToolStripPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.raftingContainer.TopToolStripPanel.Location = new System.Drawing.Point(0, 0);
            this.raftingContainer.TopToolStripPanel.Name = "";
            this.raftingContainer.TopToolStripPanel.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.raftingContainer.TopToolStripPanel.RowMargin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.raftingContainer.TopToolStripPanel.Size = new System.Drawing.Size(1272, 25);
            //
            // statusStrip1
            //
            this.statusStrip1.AutoSize = false;
            this.statusStrip1.BackColor = System.Drawing.SystemColors.Control;
            this.statusStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.siSessionInfo,
            this.siProcStatus,
            this.siBusyState,
            this.siComState,
            this.siCmdBusy,
            this.siComBusy});
            this.statusStrip1.Location = new System.Drawing.Point(0, 0);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.statusStrip1.Size = new System.Drawing.Size(1272, 22);
            this.statusStrip1.TabIndex = 0;
            this.statusStrip1.Text = "statusStrip1";
            //
            // siSessionInfo
            //
            this.siSessionInfo.AutoSize = false;
            this.siSessionInfo.BackColor = System.Drawing.Color.Transparent;
            this.siSessionInfo.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.siSessionInfo.BorderStyle = System.Windows.Forms.Border3DStyle.Bump;
            this.siSessionInfo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.siSessionInfo.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.siSessionInfo.IsLink = true;
            this.siSessionInfo.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.siSessionInfo.LinkColor = System.Drawing.Color.Black;
            this.siSessionInfo.Name = "siSessionInfo";
            this.siSessionInfo.Size = new System.Drawing.Size(300, 17);
            this.siSessionInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.siSessionInfo.Click += new System.EventHandler(this.siSessionInfo_Click);
            //
            // siProcStatus
            //
            this.siProcStatus.BackColor = System.Drawing.Color.Transparent;
            this.siProcStatus.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.siProcStatus.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.siProcStatus.Margin = new System.Windows.Forms.Padding(3, 3, 3, 2);
            this.siProcStatus.Name = "siProcStatus";
            this.siProcStatus.Size = new System.Drawing.Size(765, 17);
            this.siProcStatus.Spring = true;
            this.siProcStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // siBusyState
            //
            this.siBusyState.BackColor = System.Drawing.Color.Transparent;
            this.siBusyState.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.siBusyState.Margin = new System.Windows.Forms.Padding(3, 3, 3, 2);
            this.siBusyState.Name = "siBusyState";
            this.siBusyState.Size = new System.Drawing.Size(0, 17);
            //
            // siComState
            //
            this.siComState.AutoSize = false;
            this.siComState.BackColor = System.Drawing.Color.Transparent;
            this.siComState.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.siComState.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.siComState.Name = "siComState";
            this.siComState.Size = new System.Drawing.Size(120, 17);
            this.siComState.Text = "Offline";
            this.siComState.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.siComState.Click += new System.EventHandler(this.onlineStatusStripPanel_Click);
            //
            // siCmdBusy
            //
            this.siCmdBusy.AutoSize = false;
            this.siCmdBusy.BackColor = System.Drawing.Color.Transparent;
            this.siCmdBusy.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.siCmdBusy.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.siCmdBusy.Name = "siCmdBusy";
            this.siCmdBusy.Size = new System.Drawing.Size(30, 17);
            //
            // siComBusy
            //
            this.siComBusy.AutoSize = false;
            this.siComBusy.BackColor = System.Drawing.Color.Transparent;
            this.siComBusy.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.siComBusy.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.siComBusy.Name = "siComBusy";
            this.siComBusy.Size = new System.Drawing.Size(30, 17);
            //
            // pContent
            //
            this.pContent.Controller = null;
            this.pContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pContent.Location = new System.Drawing.Point(0, 0);
            this.pContent.Name = "pContent";
            this.pContent.Size = new System.Drawing.Size(1272, 946);
            this.pContent.TabIndex = 9;
            this.pContent.UIController = null;
            //
            // toolStrip1
            //
            this.toolStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(1272, 25);
            this.toolStrip1.Stretch = true;
            this.toolStrip1.TabIndex = 2;
            this.toolStrip1.Text = "toolStrip1";
            //
            // Form1
            //
            this.ClientSize = new System.Drawing.Size(1272, 993);
            this.Controls.Add(this.raftingContainer);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.raftingContainer.BottomToolStripPanel.ResumeLayout(false);
            this.raftingContainer.ContentPanel.ResumeLayout(false);
            this.raftingContainer.TopToolStripPanel.ResumeLayout(false);
            this.raftingContainer.TopToolStripPanel.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private BWSmartClientCore.BWMenuStripCtrl menuStrip1;

        private BWSmartClientCore.BWTransparentRaftingContainer raftingContainer;
        private BWSmartClientCore.BWStatusStripCtrl statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel siSessionInfo;
        private System.Windows.Forms.ToolStripStatusLabel siProcStatus;
        private BWSmartClientCore.BWToolStripCtrl toolStrip1;
        
        private System.Windows.Forms.ToolStripStatusLabel siComState;
        private BWSmartClientCore.BWContentPane pContent;
        private System.Windows.Forms.ToolStripStatusLabel siComBusy;
        private System.Windows.Forms.ToolStripStatusLabel siBusyState;
    }
}
