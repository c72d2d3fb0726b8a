namespace Com.Ixrevio.Iluton.IlutonConsole
{
    partial class Monitor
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
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.Series series2 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Monitor));
            this.panelMenu = new System.Windows.Forms.Panel();
            this.buttonMenuScan = new System.Windows.Forms.Button();
            this.buttonMenuMonitor = new System.Windows.Forms.Button();
            this.toolTipRSSI = new System.Windows.Forms.ToolTip(this.components);
            this.chartRSSI = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.panelBattery = new System.Windows.Forms.Panel();
            this.progressBarBattery = new System.Windows.Forms.ProgressBar();
            this.labelBattery = new System.Windows.Forms.Label();
            this.labelSingleRSSI = new System.Windows.Forms.Label();
            this.panelMoniror = new System.Windows.Forms.Panel();
            this.panelCardOnline = new System.Windows.Forms.Panel();
            this.toolTipBattery = new System.Windows.Forms.ToolTip(this.components);
            this.panelScan = new System.Windows.Forms.Panel();
            this.panelScanHeader = new System.Windows.Forms.Panel();
            this.labelHaveProblem = new System.Windows.Forms.Label();
            this.labelClickScanNow = new System.Windows.Forms.Label();
            this.panelDefense = new System.Windows.Forms.Panel();
            this.panelTickPassword = new System.Windows.Forms.Panel();
            this.panelTickUnlock = new System.Windows.Forms.Panel();
            this.panelTickCard = new System.Windows.Forms.Panel();
            this.panelTickDongle = new System.Windows.Forms.Panel();
            this.panelTickDriver = new System.Windows.Forms.Panel();
            this.panelTickService = new System.Windows.Forms.Panel();
            this.labelScanPassword = new System.Windows.Forms.Label();
            this.labelScanUnlock = new System.Windows.Forms.Label();
            this.labelScanService = new System.Windows.Forms.Label();
            this.labelScanCard = new System.Windows.Forms.Label();
            this.labelScanDongle = new System.Windows.Forms.Label();
            this.labelScanDriver = new System.Windows.Forms.Label();
            this.buttonRunScan = new System.Windows.Forms.Button();
            this.panelMenu.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chartRSSI)).BeginInit();
            this.panelBattery.SuspendLayout();
            this.panelMoniror.SuspendLayout();
            this.panelScan.SuspendLayout();
            this.panelScanHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelMenu
            // 
            this.panelMenu.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.panelMenu.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(236)))), ((int)(((byte)(255)))));
            this.panelMenu.Controls.Add(this.buttonMenuScan);
            this.panelMenu.Controls.Add(this.buttonMenuMonitor);
            this.panelMenu.Location = new System.Drawing.Point(0, 0);
            this.panelMenu.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelMenu.Name = "panelMenu";
            this.panelMenu.Size = new System.Drawing.Size(120, 411);
            this.panelMenu.TabIndex = 1;
            // 
            // buttonMenuScan
            // 
            this.buttonMenuScan.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.buttonMenuScan.FlatAppearance.BorderSize = 0;
            this.buttonMenuScan.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonMenuScan.Font = new System.Drawing.Font("Arial Narrow", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.buttonMenuScan.Image = global::Com.Ixrevio.Iluton.IlutonConsole.Properties.Resources.defense;
            this.buttonMenuScan.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.buttonMenuScan.Location = new System.Drawing.Point(0, 50);
            this.buttonMenuScan.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.buttonMenuScan.Name = "buttonMenuScan";
            this.buttonMenuScan.Size = new System.Drawing.Size(120, 50);
            this.buttonMenuScan.TabIndex = 2;
            this.buttonMenuScan.Text = "   Scan";
            this.buttonMenuScan.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.buttonMenuScan.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.buttonMenuScan.UseVisualStyleBackColor = true;
            this.buttonMenuScan.Click += new System.EventHandler(this.buttonMenuScan_Click);
            // 
            // buttonMenuMonitor
            // 
            this.buttonMenuMonitor.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.buttonMenuMonitor.FlatAppearance.BorderSize = 0;
            this.buttonMenuMonitor.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonMenuMonitor.Font = new System.Drawing.Font("Arial Narrow", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.buttonMenuMonitor.Image = global::Com.Ixrevio.Iluton.IlutonConsole.Properties.Resources.ilutoncard32;
            this.buttonMenuMonitor.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.buttonMenuMonitor.Location = new System.Drawing.Point(0, 0);
            this.buttonMenuMonitor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.buttonMenuMonitor.Name = "buttonMenuMonitor";
            this.buttonMenuMonitor.Size = new System.Drawing.Size(120, 50);
            this.buttonMenuMonitor.TabIndex = 1;
            this.buttonMenuMonitor.Text = "   Monitor";
            this.buttonMenuMonitor.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.buttonMenuMonitor.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.buttonMenuMonitor.UseVisualStyleBackColor = true;
            this.buttonMenuMonitor.Click += new System.EventHandler(this.buttonMenuMonitor_Click);
            // 
            // toolTipRSSI
            // 
            this.toolTipRSSI.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(236)))), ((int)(((byte)(255)))));
            // 
            // chartRSSI
            // 
            this.chartRSSI.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            chartArea1.Name = "ChartAreaRSSI";
            this.chartRSSI.ChartAreas.Add(chartArea1);
            legend1.Alignment = System.Drawing.StringAlignment.Center;
            legend1.Docking = System.Windows.Forms.DataVisualization.Charting.Docking.Top;
            legend1.Font = new System.Drawing.Font("Arial Narrow", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            legend1.IsTextAutoFit = false;
            legend1.ItemColumnSpacing = 100;
            legend1.Name = "LegendRSSI";
            legend1.TitleFont = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chartRSSI.Legends.Add(legend1);
            this.chartRSSI.Location = new System.Drawing.Point(40, 50);
            this.chartRSSI.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.chartRSSI.Name = "chartRSSI";
            series1.ChartArea = "ChartAreaRSSI";
            series1.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Spline;
            series1.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            series1.Legend = "LegendRSSI";
            series1.Name = "RSSI";
            series2.ChartArea = "ChartAreaRSSI";
            series2.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Spline;
            series2.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            series2.Legend = "LegendRSSI";
            series2.Name = "LOCK";
            this.chartRSSI.Series.Add(series1);
            this.chartRSSI.Series.Add(series2);
            this.chartRSSI.Size = new System.Drawing.Size(549, 260);
            this.chartRSSI.TabIndex = 4;
            this.chartRSSI.Text = "RSSI";
            this.chartRSSI.MouseMove += new System.Windows.Forms.MouseEventHandler(this.chartRSSI_MouseMove);
            // 
            // panelBattery
            // 
            this.panelBattery.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.panelBattery.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelBattery.Controls.Add(this.progressBarBattery);
            this.panelBattery.Location = new System.Drawing.Point(577, 18);
            this.panelBattery.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelBattery.Name = "panelBattery";
            this.panelBattery.Size = new System.Drawing.Size(60, 24);
            this.panelBattery.TabIndex = 5;
            // 
            // progressBarBattery
            // 
            this.progressBarBattery.Dock = System.Windows.Forms.DockStyle.Left;
            this.progressBarBattery.Location = new System.Drawing.Point(0, 0);
            this.progressBarBattery.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.progressBarBattery.Name = "progressBarBattery";
            this.progressBarBattery.Size = new System.Drawing.Size(59, 22);
            this.progressBarBattery.Step = 1;
            this.progressBarBattery.TabIndex = 0;
            this.progressBarBattery.MouseMove += new System.Windows.Forms.MouseEventHandler(this.progressBarBattery_MouseMove);
            // 
            // labelBattery
            // 
            this.labelBattery.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.labelBattery.AutoSize = true;
            this.labelBattery.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelBattery.ForeColor = System.Drawing.Color.Gray;
            this.labelBattery.Location = new System.Drawing.Point(528, 20);
            this.labelBattery.Name = "labelBattery";
            this.labelBattery.Size = new System.Drawing.Size(39, 18);
            this.labelBattery.TabIndex = 6;
            this.labelBattery.Text = "0  %";
            this.labelBattery.MouseMove += new System.Windows.Forms.MouseEventHandler(this.labelBattery_MouseMove);
            // 
            // labelSingleRSSI
            // 
            this.labelSingleRSSI.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.labelSingleRSSI.AutoSize = true;
            this.labelSingleRSSI.Font = new System.Drawing.Font("Arial", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelSingleRSSI.Location = new System.Drawing.Point(230, 339);
            this.labelSingleRSSI.Name = "labelSingleRSSI";
            this.labelSingleRSSI.Size = new System.Drawing.Size(193, 27);
            this.labelSingleRSSI.TabIndex = 7;
            this.labelSingleRSSI.Text = "RSSI :  - 95 dBm";
            // 
            // panelMoniror
            // 
            this.panelMoniror.Controls.Add(this.panelCardOnline);
            this.panelMoniror.Controls.Add(this.labelSingleRSSI);
            this.panelMoniror.Controls.Add(this.labelBattery);
            this.panelMoniror.Controls.Add(this.panelBattery);
            this.panelMoniror.Controls.Add(this.chartRSSI);
            this.panelMoniror.Location = new System.Drawing.Point(120, 0);
            this.panelMoniror.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelMoniror.Name = "panelMoniror";
            this.panelMoniror.Size = new System.Drawing.Size(664, 411);
            this.panelMoniror.TabIndex = 2;
            // 
            // panelCardOnline
            // 
            this.panelCardOnline.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.panelCardOnline.BackColor = System.Drawing.Color.Red;
            this.panelCardOnline.Location = new System.Drawing.Point(212, 348);
            this.panelCardOnline.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelCardOnline.Name = "panelCardOnline";
            this.panelCardOnline.Size = new System.Drawing.Size(10, 10);
            this.panelCardOnline.TabIndex = 8;
            // 
            // toolTipBattery
            // 
            this.toolTipBattery.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(236)))), ((int)(((byte)(255)))));
            // 
            // panelScan
            // 
            this.panelScan.Controls.Add(this.panelScanHeader);
            this.panelScan.Controls.Add(this.panelTickPassword);
            this.panelScan.Controls.Add(this.panelTickUnlock);
            this.panelScan.Controls.Add(this.panelTickCard);
            this.panelScan.Controls.Add(this.panelTickDongle);
            this.panelScan.Controls.Add(this.panelTickDriver);
            this.panelScan.Controls.Add(this.panelTickService);
            this.panelScan.Controls.Add(this.labelScanPassword);
            this.panelScan.Controls.Add(this.labelScanUnlock);
            this.panelScan.Controls.Add(this.labelScanService);
            this.panelScan.Controls.Add(this.labelScanCard);
            this.panelScan.Controls.Add(this.labelScanDongle);
            this.panelScan.Controls.Add(this.labelScanDriver);
            this.panelScan.Controls.Add(this.buttonRunScan);
            this.panelScan.Location = new System.Drawing.Point(120, 0);
            this.panelScan.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelScan.Name = "panelScan";
            this.panelScan.Size = new System.Drawing.Size(664, 411);
            this.panelScan.TabIndex = 3;
            // 
            // panelScanHeader
            // 
            this.panelScanHeader.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.panelScanHeader.Controls.Add(this.labelHaveProblem);
            this.panelScanHeader.Controls.Add(this.labelClickScanNow);
            this.panelScanHeader.Controls.Add(this.panelDefense);
            this.panelScanHeader.Location = new System.Drawing.Point(136, 30);
            this.panelScanHeader.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelScanHeader.Name = "panelScanHeader";
            this.panelScanHeader.Size = new System.Drawing.Size(385, 96);
            this.panelScanHeader.TabIndex = 29;
            // 
            // labelHaveProblem
            // 
            this.labelHaveProblem.AutoSize = true;
            this.labelHaveProblem.Font = new System.Drawing.Font("Arial Narrow", 27F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelHaveProblem.Location = new System.Drawing.Point(108, 11);
            this.labelHaveProblem.Name = "labelHaveProblem";
            this.labelHaveProblem.Size = new System.Drawing.Size(250, 31);
            this.labelHaveProblem.TabIndex = 27;
            this.labelHaveProblem.Text = "Do you have a problem?";
            // 
            // labelClickScanNow
            // 
            this.labelClickScanNow.AutoSize = true;
            this.labelClickScanNow.Font = new System.Drawing.Font("Arial Narrow", 21F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelClickScanNow.ForeColor = System.Drawing.Color.Gray;
            this.labelClickScanNow.Location = new System.Drawing.Point(157, 51);
            this.labelClickScanNow.Name = "labelClickScanNow";
            this.labelClickScanNow.Size = new System.Drawing.Size(150, 25);
            this.labelClickScanNow.TabIndex = 28;
            this.labelClickScanNow.Text = "Click \"Scan\" now.";
            // 
            // panelDefense
            // 
            this.panelDefense.BackgroundImage = global::Com.Ixrevio.Iluton.IlutonConsole.Properties.Resources.scan;
            this.panelDefense.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.panelDefense.Font = new System.Drawing.Font("Times New Roman", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.panelDefense.Location = new System.Drawing.Point(3, 0);
            this.panelDefense.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelDefense.Name = "panelDefense";
            this.panelDefense.Size = new System.Drawing.Size(96, 96);
            this.panelDefense.TabIndex = 1;
            // 
            // panelTickPassword
            // 
            this.panelTickPassword.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelTickPassword.BackgroundImage = global::Com.Ixrevio.Iluton.IlutonConsole.Properties.Resources.check;
            this.panelTickPassword.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.panelTickPassword.Font = new System.Drawing.Font("Times New Roman", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.panelTickPassword.Location = new System.Drawing.Point(382, 209);
            this.panelTickPassword.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelTickPassword.Name = "panelTickPassword";
            this.panelTickPassword.Size = new System.Drawing.Size(24, 24);
            this.panelTickPassword.TabIndex = 26;
            // 
            // panelTickUnlock
            // 
            this.panelTickUnlock.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelTickUnlock.AutoScrollMargin = new System.Drawing.Size(10, 10);
            this.panelTickUnlock.BackgroundImage = global::Com.Ixrevio.Iluton.IlutonConsole.Properties.Resources.check;
            this.panelTickUnlock.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.panelTickUnlock.Font = new System.Drawing.Font("Times New Roman", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.panelTickUnlock.Location = new System.Drawing.Point(382, 249);
            this.panelTickUnlock.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelTickUnlock.Name = "panelTickUnlock";
            this.panelTickUnlock.Size = new System.Drawing.Size(24, 24);
            this.panelTickUnlock.TabIndex = 25;
            // 
            // panelTickCard
            // 
            this.panelTickCard.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelTickCard.BackgroundImage = global::Com.Ixrevio.Iluton.IlutonConsole.Properties.Resources.check;
            this.panelTickCard.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.panelTickCard.Font = new System.Drawing.Font("Times New Roman", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.panelTickCard.Location = new System.Drawing.Point(382, 168);
            this.panelTickCard.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelTickCard.Name = "panelTickCard";
            this.panelTickCard.Size = new System.Drawing.Size(24, 24);
            this.panelTickCard.TabIndex = 23;
            // 
            // panelTickDongle
            // 
            this.panelTickDongle.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelTickDongle.BackgroundImage = global::Com.Ixrevio.Iluton.IlutonConsole.Properties.Resources.check;
            this.panelTickDongle.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.panelTickDongle.Font = new System.Drawing.Font("Times New Roman", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.panelTickDongle.Location = new System.Drawing.Point(108, 249);
            this.panelTickDongle.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelTickDongle.Name = "panelTickDongle";
            this.panelTickDongle.Size = new System.Drawing.Size(24, 24);
            this.panelTickDongle.TabIndex = 24;
            // 
            // panelTickDriver
            // 
            this.panelTickDriver.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelTickDriver.BackgroundImage = global::Com.Ixrevio.Iluton.IlutonConsole.Properties.Resources.check;
            this.panelTickDriver.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.panelTickDriver.Font = new System.Drawing.Font("Times New Roman", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.panelTickDriver.Location = new System.Drawing.Point(108, 209);
            this.panelTickDriver.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelTickDriver.Name = "panelTickDriver";
            this.panelTickDriver.Size = new System.Drawing.Size(24, 24);
            this.panelTickDriver.TabIndex = 23;
            // 
            // panelTickService
            // 
            this.panelTickService.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelTickService.BackgroundImage = global::Com.Ixrevio.Iluton.IlutonConsole.Properties.Resources.check;
            this.panelTickService.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.panelTickService.Font = new System.Drawing.Font("Times New Roman", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.panelTickService.Location = new System.Drawing.Point(108, 168);
            this.panelTickService.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelTickService.Name = "panelTickService";
            this.panelTickService.Size = new System.Drawing.Size(24, 24);
            this.panelTickService.TabIndex = 22;
            // 
            // labelScanPassword
            // 
            this.labelScanPassword.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelScanPassword.AutoSize = true;
            this.labelScanPassword.Font = new System.Drawing.Font("Arial", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelScanPassword.Location = new System.Drawing.Point(412, 210);
            this.labelScanPassword.Name = "labelScanPassword";
            this.labelScanPassword.Size = new System.Drawing.Size(98, 23);
            this.labelScanPassword.TabIndex = 15;
            this.labelScanPassword.Text = "Password";
            // 
            // labelScanUnlock
            // 
            this.labelScanUnlock.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelScanUnlock.AutoSize = true;
            this.labelScanUnlock.Font = new System.Drawing.Font("Arial", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelScanUnlock.Location = new System.Drawing.Point(412, 250);
            this.labelScanUnlock.Name = "labelScanUnlock";
            this.labelScanUnlock.Size = new System.Drawing.Size(153, 23);
            this.labelScanUnlock.TabIndex = 14;
            this.labelScanUnlock.Text = "Unlock by iLuton";
            // 
            // labelScanService
            // 
            this.labelScanService.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelScanService.AutoSize = true;
            this.labelScanService.Font = new System.Drawing.Font("Arial", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelScanService.Location = new System.Drawing.Point(142, 169);
            this.labelScanService.Name = "labelScanService";
            this.labelScanService.Size = new System.Drawing.Size(75, 23);
            this.labelScanService.TabIndex = 13;
            this.labelScanService.Text = "Service";
            // 
            // labelScanCard
            // 
            this.labelScanCard.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelScanCard.AutoSize = true;
            this.labelScanCard.Font = new System.Drawing.Font("Arial", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelScanCard.Location = new System.Drawing.Point(412, 169);
            this.labelScanCard.Name = "labelScanCard";
            this.labelScanCard.Size = new System.Drawing.Size(111, 23);
            this.labelScanCard.TabIndex = 12;
            this.labelScanCard.Text = "iLuton Card";
            // 
            // labelScanDongle
            // 
            this.labelScanDongle.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelScanDongle.AutoSize = true;
            this.labelScanDongle.Font = new System.Drawing.Font("Arial", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelScanDongle.Location = new System.Drawing.Point(142, 250);
            this.labelScanDongle.Name = "labelScanDongle";
            this.labelScanDongle.Size = new System.Drawing.Size(116, 23);
            this.labelScanDongle.TabIndex = 11;
            this.labelScanDongle.Text = "USB Dongle";
            // 
            // labelScanDriver
            // 
            this.labelScanDriver.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelScanDriver.AutoSize = true;
            this.labelScanDriver.Font = new System.Drawing.Font("Arial", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelScanDriver.Location = new System.Drawing.Point(142, 210);
            this.labelScanDriver.Name = "labelScanDriver";
            this.labelScanDriver.Size = new System.Drawing.Size(103, 23);
            this.labelScanDriver.TabIndex = 10;
            this.labelScanDriver.Text = "Serial Port";
            // 
            // buttonRunScan
            // 
            this.buttonRunScan.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonRunScan.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(173)))), ((int)(((byte)(255)))));
            this.buttonRunScan.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.buttonRunScan.FlatAppearance.BorderSize = 0;
            this.buttonRunScan.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonRunScan.Font = new System.Drawing.Font("Arial Narrow", 21F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.buttonRunScan.ForeColor = System.Drawing.Color.White;
            this.buttonRunScan.Location = new System.Drawing.Point(475, 330);
            this.buttonRunScan.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.buttonRunScan.Name = "buttonRunScan";
            this.buttonRunScan.Size = new System.Drawing.Size(140, 40);
            this.buttonRunScan.TabIndex = 2;
            this.buttonRunScan.Text = "Scan";
            this.buttonRunScan.UseVisualStyleBackColor = false;
            this.buttonRunScan.Click += new System.EventHandler(this.buttonRunScan_Click);
            // 
            // Monitor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(784, 411);
            this.Controls.Add(this.panelMenu);
            this.Controls.Add(this.panelScan);
            this.Controls.Add(this.panelMoniror);
            this.Font = new System.Drawing.Font("Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(800, 450);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(800, 450);
            this.Name = "Monitor";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "iLuton Card Monitor 2.0.6 (Improve Version)";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Monitor_FormClosing);
            this.Load += new System.EventHandler(this.Monitor_Load);
            this.VisibleChanged += new System.EventHandler(this.Monitor_VisibleChanged);
            this.panelMenu.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.chartRSSI)).EndInit();
            this.panelBattery.ResumeLayout(false);
            this.panelMoniror.ResumeLayout(false);
            this.panelMoniror.PerformLayout();
            this.panelScan.ResumeLayout(false);
            this.panelScan.PerformLayout();
            this.panelScanHeader.ResumeLayout(false);
            this.panelScanHeader.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panelMenu;
        private System.Windows.Forms.Button buttonMenuScan;
        private System.Windows.Forms.Button buttonMenuMonitor;
        private System.Windows.Forms.ToolTip toolTipRSSI;
        private System.Windows.Forms.DataVisualization.Charting.Chart chartRSSI;
        private System.Windows.Forms.Panel panelBattery;
        private System.Windows.Forms.ProgressBar progressBarBattery;
        private System.Windows.Forms.Label labelBattery;
        private System.Windows.Forms.Label labelSingleRSSI;
        private System.Windows.Forms.Panel panelMoniror;
        private System.Windows.Forms.ToolTip toolTipBattery;
        private System.Windows.Forms.Panel panelCardOnline;
        private System.Windows.Forms.Panel panelScan;
        private System.Windows.Forms.Button buttonRunScan;
        private System.Windows.Forms.Panel panelDefense;
        private System.Windows.Forms.Panel panelTickPassword;
        private System.Windows.Forms.Panel panelTickUnlock;
        private System.Windows.Forms.Panel panelTickCard;
        private System.Windows.Forms.Panel panelTickDongle;
        private System.Windows.Forms.Panel panelTickDriver;
        private System.Windows.Forms.Panel panelTickService;
        private System.Windows.Forms.Label labelScanPassword;
        private System.Windows.Forms.Label labelScanUnlock;
        private System.Windows.Forms.Label labelScanService;
        private System.Windows.Forms.Label labelScanCard;
        private System.Windows.Forms.Label labelScanDongle;
        private System.Windows.Forms.Label labelScanDriver;
        private System.Windows.Forms.Label labelHaveProblem;
        private System.Windows.Forms.Label labelClickScanNow;
        private System.Windows.Forms.Panel panelScanHeader;
    }
}
