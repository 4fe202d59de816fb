/*
 * Loads one device's trace settings into the dialog's controls when the form loads, and writes
 * them back when Apply is clicked. Load and Apply both go through the tracer's mask, handle the
 * same nine trace categories in the same order, and do nothing when the tracer or its mask is
 * null. The form keeps no copy of the settings: the checkboxes and text boxes hold the pending
 * values until Apply reads them. A third handler opens Explorer on the folder that holds the
 * tracer's log file. The constructor stores the device, and Load later reads it when the form is
 * first shown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using MileVia.UtilDebugTracer;

namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// Dialog that edits the trace mask, log limits and simulation flag of one CDebugTracerDevice.
    /// Nothing is written back until Apply is clicked, so Cancel leaves the device as it was.
    /// </summary>
    public class CDebugOptionsForm : Form
    {
        /// <summary>
        /// Assigned once in the constructor and read by all three handlers; Dispose does not touch
        /// it, so the caller keeps ownership of the device.
        /// </summary>
        private CDebugTracerDevice m_Device = null;
        /// <summary>
        /// Container created in InitializeComponent; the tooltip is registered with it, so
        /// disposing it also disposes the tooltip.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private GroupBox groupBox1;
        private CheckBox cb_ShowINport;
        private CheckBox cb_LogINport;
        private CheckBox cb_ShowEVport;
        private CheckBox cb_LogEVport;
        private CheckBox cb_ShowRDport;
        private CheckBox cb_LogRDport;
        private CheckBox cb_Simulation;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnApply;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox LogFileLimit;
        private System.Windows.Forms.CheckBox cb_ShowPortFunc;
        private System.Windows.Forms.CheckBox cb_LogPortFunc;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.CheckBox cb_ShowDeviceFunc;
        private System.Windows.Forms.CheckBox cb_LogDeviceFunc;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.CheckBox cb_ShowDeviceParseFunc;
        private System.Windows.Forms.CheckBox cb_LogDeviceParseFunc;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.CheckBox cb_ShowCOMFunc;
        private System.Windows.Forms.CheckBox cb_LogCOMFunc;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.CheckBox cb_ShowCOMEvent;
        private System.Windows.Forms.CheckBox cb_LogCOMEvent;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.CheckBox cb_ShowCOMDataAcq;
        private System.Windows.Forms.CheckBox cb_LogCOMDataAcq;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox RDLogSize;
        private System.Windows.Forms.Button LocateLogFile;
        private ToolTip m_toolTip;


        /// <summary>
        /// The device must not be null, because Load and Apply dereference it without a check.
        /// </summary>
        public CDebugOptionsForm(CDebugTracerDevice device)
        {
            // Wiring the Load handler here only subscribes it, so storing the device afterwards
            // still happens before Load runs.
            this.InitializeComponent();

            // Load, Apply and LocateLogFile dereference this field directly.
            m_Device = device;
        }


        //----------------------------------------------------------------------
        // Form event handlers.
        //----------------------------------------------------------------------
        private void CDebugOptionsForm_Load(object sender, EventArgs e)
        {
            // Without a tracer the controls keep their designer defaults and the title is not
            // changed.
            if (m_Device.DebugTracer != null)
            {
                // When the mask is null, the size, simulation and line limit fields and the title
                // are also left at their defaults, but the Locate button text below is still set.
                DebugTracerMask mask = m_Device.DebugTracer.Mask;

                // Apply checks this same condition, so a null mask also means nothing is written
                // back.
                if (mask != null)
                {
                    // Each category has two independent bits, Log and Show. Any category added
                    // here must also be added in btnApply_Click, or its bits will be shown but
                    // never saved.
                    cb_LogINport.Checked = mask.GetLogBit(DebugTrace.IN_PORT);
                    cb_ShowINport.Checked = mask.GetShowBit(DebugTrace.IN_PORT);
                    cb_LogEVport.Checked = mask.GetLogBit(DebugTrace.EV_PORT);
                    cb_ShowEVport.Checked = mask.GetShowBit(DebugTrace.EV_PORT);
                    cb_LogRDport.Checked = mask.GetLogBit(DebugTrace.RD_PORT);
                    cb_ShowRDport.Checked = mask.GetShowBit(DebugTrace.RD_PORT);

                    cb_LogPortFunc.Checked = mask.GetLogBit(DebugTrace.PORT_FUNC);
                    cb_ShowPortFunc.Checked = mask.GetShowBit(DebugTrace.PORT_FUNC);
                    cb_LogDeviceFunc.Checked = mask.GetLogBit(DebugTrace.DEVICE_FUNC);
                    cb_ShowDeviceFunc.Checked = mask.GetShowBit(DebugTrace.DEVICE_FUNC);
                    cb_LogDeviceParseFunc.Checked = mask.GetLogBit(DebugTrace.DEVICE_PARSE);
                    cb_ShowDeviceParseFunc.Checked = mask.GetShowBit(DebugTrace.DEVICE_PARSE);
                    cb_LogCOMFunc.Checked = mask.GetLogBit(DebugTrace.COM_FUNC);
                    cb_ShowCOMFunc.Checked = mask.GetShowBit(DebugTrace.COM_FUNC);
                    cb_LogCOMDataAcq.Checked = mask.GetLogBit(DebugTrace.COM_DATA_ACQ);
                    cb_ShowCOMDataAcq.Checked = mask.GetShowBit(DebugTrace.COM_DATA_ACQ);
                    cb_LogCOMEvent.Checked = mask.GetLogBit(DebugTrace.COM_EVENT);
                    cb_ShowCOMEvent.Checked = mask.GetShowBit(DebugTrace.COM_EVENT);

                    // The size is stored in bytes and shown in whole megabytes, so a partial
                    // megabyte is dropped. For example, 5767168 bytes shows as "5".
                    uint logSize = m_Device.DebugTracer.MaxLogFileSize / 0x100000;

                    LogFileLimit.Text = logSize.ToString();
                    // Simulation is a property of the device, not of the mask, yet it is loaded
                    // only when a mask exists.
                    cb_Simulation.Checked = m_Device.Simulation;
                    // Unlike the file size, the line limit is shown exactly as stored, with no
                    // scaling.
                    RDLogSize.Text = mask.MaxLogLength.ToString();

                    // For example, a device named "Port A" gives the title "Port A - Debug
                    // Options".
                    this.Text = m_Device.DeviceName + " - Debug Options";
                }

                // Only the file name goes on the button; the folder is opened by
                // LocateLogFile_Click.
                FileInfo fi = new FileInfo(m_Device.DebugTracer.LogFileName);

                // A log path such as C:\logs\trace.log gives "Locate trace.log"; the button's
                // AutoEllipsis setting cuts off long names that do not fit.
                LocateLogFile.Text = "Locate " + fi.Name;
            }
        }

        /// <summary>
        /// btnApply has DialogResult OK, so a modal dialog closes after this handler even when a
        /// number fails to parse.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            // Without a tracer nothing is saved, not even the Simulation flag, and the dialog
            // still closes with OK.
            if (m_Device.DebugTracer != null)
            {
                DebugTracerMask mask = m_Device.DebugTracer.Mask;

                if (mask != null)
                {
                    // Each checkbox writes back the same category and bit it was loaded from, so
                    // an untouched dialog writes the loaded values back.
                    mask.SetLogBit(DebugTrace.IN_PORT, cb_LogINport.Checked);
                    mask.SetShowBit(DebugTrace.IN_PORT, cb_ShowINport.Checked);
                    mask.SetLogBit(DebugTrace.EV_PORT, cb_LogEVport.Checked);
                    mask.SetShowBit(DebugTrace.EV_PORT, cb_ShowEVport.Checked);
                    mask.SetLogBit(DebugTrace.RD_PORT, cb_LogRDport.Checked);
                    mask.SetShowBit(DebugTrace.RD_PORT, cb_ShowRDport.Checked);

                    mask.SetLogBit(DebugTrace.PORT_FUNC, cb_LogPortFunc.Checked);
                    mask.SetShowBit(DebugTrace.PORT_FUNC, cb_ShowPortFunc.Checked);
                    mask.SetLogBit(DebugTrace.DEVICE_FUNC, cb_LogDeviceFunc.Checked);
                    mask.SetShowBit(DebugTrace.DEVICE_FUNC, cb_ShowDeviceFunc.Checked);
                    mask.SetLogBit(DebugTrace.DEVICE_PARSE, cb_LogDeviceParseFunc.Checked);
                    mask.SetShowBit(DebugTrace.DEVICE_PARSE, cb_ShowDeviceParseFunc.Checked);
                    mask.SetLogBit(DebugTrace.COM_FUNC, cb_LogCOMFunc.Checked);
                    mask.SetShowBit(DebugTrace.COM_FUNC, cb_ShowCOMFunc.Checked);
                    mask.SetLogBit(DebugTrace.COM_DATA_ACQ, cb_LogCOMDataAcq.Checked);
                    mask.SetShowBit(DebugTrace.COM_DATA_ACQ, cb_ShowCOMDataAcq.Checked);
                    mask.SetLogBit(DebugTrace.COM_EVENT, cb_LogCOMEvent.Checked);
                    mask.SetShowBit(DebugTrace.COM_EVENT, cb_ShowCOMEvent.Checked);

                    // The mask bits above are already applied before any parsing. Inside this
                    // block a parse failure skips the remaining steps. A bad megabyte value leaves
                    // Simulation and the line limit unchanged, while a bad line limit still
                    // applies the first two.
                    try
                    {
                        // uint.Parse throws OverflowException for negative entries and for entries
                        // above uint.MaxValue. The product is computed in uint, so in an unchecked
                        // context entries of 4096 and above wrap; 4096 gives 0.
                        m_Device.DebugTracer.MaxLogFileSize = (uint.Parse(LogFileLimit.Text)) * 1024 * 1024;
                        // The flag is set only after the size parses, which is why a bad size
                        // leaves Simulation unchanged.
                        m_Device.Simulation = cb_Simulation.Checked;
                        // Int32.Parse accepts a leading minus sign, so a negative line limit is
                        // stored as typed.
                        mask.MaxLogLength = System.Int32.Parse(RDLogSize.Text);
                    }

                    catch (System.FormatException)
                    {
                        // ignore
                    }

                    catch (System.OverflowException)
                    {
                        // ignore
                    }
                }
            }
        }
        /// <summary>
        /// Explorer opens on the folder that contains the log file, not on the file itself.
        /// </summary>
        private void LocateLogFile_Click(object sender, EventArgs e)
        {
            // Only the tracer is needed here; the mask is not consulted.
            if (m_Device.DebugTracer != null)
            {
                // FileInfo resolves a relative log path against the process's current directory,
                // so DirectoryName is always a full folder path.
                FileInfo fi = new FileInfo(m_Device.DebugTracer.LogFileName);

                // The folder is passed to Explorer as a plain argument string.
                System.Diagnostics.Process.Start("Explorer.exe", fi.DirectoryName);
            }
        }
        /// <summary>
        /// Only designer-owned resources are released; the device passed to the constructor is left
        /// to its owner.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components owns the tooltip, so it is disposed here.
            if (disposing && (components != null))
            {
                // Disposing the container also disposes the tooltip registered with it in
                // InitializeComponent.
                components.Dispose();
            }
            // The base Form disposes the child controls, including the checkboxes and text boxes.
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
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.LocateLogFile = new System.Windows.Forms.Button();
            this.label11 = new System.Windows.Forms.Label();
            this.RDLogSize = new System.Windows.Forms.TextBox();
            this.cb_ShowCOMDataAcq = new System.Windows.Forms.CheckBox();
            this.cb_LogCOMDataAcq = new System.Windows.Forms.CheckBox();
            this.label10 = new System.Windows.Forms.Label();
            this.cb_ShowCOMEvent = new System.Windows.Forms.CheckBox();
            this.cb_LogCOMEvent = new System.Windows.Forms.CheckBox();
            this.label9 = new System.Windows.Forms.Label();
            this.cb_ShowCOMFunc = new System.Windows.Forms.CheckBox();
            this.cb_LogCOMFunc = new System.Windows.Forms.CheckBox();
            this.label8 = new System.Windows.Forms.Label();
            this.cb_ShowDeviceParseFunc = new System.Windows.Forms.CheckBox();
            this.cb_LogDeviceParseFunc = new System.Windows.Forms.CheckBox();
            this.label7 = new System.Windows.Forms.Label();
            this.cb_ShowDeviceFunc = new System.Windows.Forms.CheckBox();
            this.cb_LogDeviceFunc = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.cb_ShowPortFunc = new System.Windows.Forms.CheckBox();
            this.cb_LogPortFunc = new System.Windows.Forms.CheckBox();
            this.label5 = new System.Windows.Forms.Label();
            this.LogFileLimit = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.cb_ShowRDport = new System.Windows.Forms.CheckBox();
            this.cb_LogRDport = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cb_ShowEVport = new System.Windows.Forms.CheckBox();
            this.cb_LogEVport = new System.Windows.Forms.CheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cb_ShowINport = new System.Windows.Forms.CheckBox();
            this.cb_LogINport = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cb_Simulation = new System.Windows.Forms.CheckBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnApply = new System.Windows.Forms.Button();
            this.m_toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.LocateLogFile);
            this.groupBox1.Controls.Add(this.label11);
            this.groupBox1.Controls.Add(this.RDLogSize);
            this.groupBox1.Controls.Add(this.cb_ShowCOMDataAcq);
            this.groupBox1.Controls.Add(this.cb_LogCOMDataAcq);
            this.groupBox1.Controls.Add(this.label10);
            this.groupBox1.Controls.Add(this.cb_ShowCOMEvent);
            this.groupBox1.Controls.Add(this.cb_LogCOMEvent);
            this.groupBox1.Controls.Add(this.label9);
            this.groupBox1.Controls.Add(this.cb_ShowCOMFunc);
            this.groupBox1.Controls.Add(this.cb_LogCOMFunc);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.cb_ShowDeviceParseFunc);
            this.groupBox1.Controls.Add(this.cb_LogDeviceParseFunc);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.cb_ShowDeviceFunc);
            this.groupBox1.Controls.Add(this.cb_LogDeviceFunc);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.cb_ShowPortFunc);
            this.groupBox1.Controls.Add(this.cb_LogPortFunc);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.LogFileLimit);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.cb_ShowRDport);
            this.groupBox1.Controls.Add(this.cb_LogRDport);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.cb_ShowEVport);
            this.groupBox1.Controls.Add(this.cb_LogEVport);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.cb_ShowINport);
            this.groupBox1.Controls.Add(this.cb_LogINport);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(3, 5);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(321, 281);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Debug Options";
            // 
            // LocateLogFile
            // 
            this.LocateLogFile.AutoEllipsis = true;
            this.LocateLogFile.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.LocateLogFile.Location = new System.Drawing.Point(200, 235);
            this.LocateLogFile.Name = "LocateLogFile";
            this.LocateLogFile.Size = new System.Drawing.Size(114, 40);
            this.LocateLogFile.TabIndex = 31;
            this.LocateLogFile.Text = "Locate Log File";
            this.LocateLogFile.Click += new System.EventHandler(this.LocateLogFile_Click);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(12, 235);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(84, 13);
            this.label11.TabIndex = 30;
            this.label11.Text = "Line Limit (bytes):";
            // 
            // RDLogSize
            // 
            this.RDLogSize.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.RDLogSize.Location = new System.Drawing.Point(117, 235);
            this.RDLogSize.Name = "RDLogSize";
            this.RDLogSize.Size = new System.Drawing.Size(76, 20);
            this.RDLogSize.TabIndex = 29;
            // 
            // cb_ShowCOMDataAcq
            // 
            this.cb_ShowCOMDataAcq.AutoSize = true;
            this.cb_ShowCOMDataAcq.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_ShowCOMDataAcq.Location = new System.Drawing.Point(224, 208);
            this.cb_ShowCOMDataAcq.Name = "cb_ShowCOMDataAcq";
            this.cb_ShowCOMDataAcq.Size = new System.Drawing.Size(47, 17);
            this.cb_ShowCOMDataAcq.TabIndex = 28;
            this.cb_ShowCOMDataAcq.Text = "Show";
            // 
            // cb_LogCOMDataAcq
            // 
            this.cb_LogCOMDataAcq.AutoSize = true;
            this.cb_LogCOMDataAcq.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_LogCOMDataAcq.Location = new System.Drawing.Point(160, 208);
            this.cb_LogCOMDataAcq.Name = "cb_LogCOMDataAcq";
            this.cb_LogCOMDataAcq.Size = new System.Drawing.Size(38, 17);
            this.cb_LogCOMDataAcq.TabIndex = 27;
            this.cb_LogCOMDataAcq.Text = "Log";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(12, 208);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(117, 13);
            this.label10.TabIndex = 26;
            this.label10.Text = "COM Data Acq. Traces:";
            // 
            // cb_ShowCOMEvent
            // 
            this.cb_ShowCOMEvent.AutoSize = true;
            this.cb_ShowCOMEvent.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_ShowCOMEvent.Location = new System.Drawing.Point(224, 185);
            this.cb_ShowCOMEvent.Name = "cb_ShowCOMEvent";
            this.cb_ShowCOMEvent.Size = new System.Drawing.Size(47, 17);
            this.cb_ShowCOMEvent.TabIndex = 25;
            this.cb_ShowCOMEvent.Text = "Show";
            // 
            // cb_LogCOMEvent
            // 
            this.cb_LogCOMEvent.AutoSize = true;
            this.cb_LogCOMEvent.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_LogCOMEvent.Location = new System.Drawing.Point(160, 185);
            this.cb_LogCOMEvent.Name = "cb_LogCOMEvent";
            this.cb_LogCOMEvent.Size = new System.Drawing.Size(38, 17);
            this.cb_LogCOMEvent.TabIndex = 24;
            this.cb_LogCOMEvent.Text = "Log";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(12, 185);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(97, 13);
            this.label9.TabIndex = 23;
            this.label9.Text = "COM Event Traces:";
            // 
            // cb_ShowCOMFunc
            // 
            this.cb_ShowCOMFunc.AutoSize = true;
            this.cb_ShowCOMFunc.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_ShowCOMFunc.Location = new System.Drawing.Point(224, 162);
            this.cb_ShowCOMFunc.Name = "cb_ShowCOMFunc";
            this.cb_ShowCOMFunc.Size = new System.Drawing.Size(47, 17);
            this.cb_ShowCOMFunc.TabIndex = 22;
            this.cb_ShowCOMFunc.Text = "Show";
            // 
            // cb_LogCOMFunc
            // 
            this.cb_LogCOMFunc.AutoSize = true;
            this.cb_LogCOMFunc.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_LogCOMFunc.Location = new System.Drawing.Point(160, 162);
            this.cb_LogCOMFunc.Name = "cb_LogCOMFunc";
            this.cb_LogCOMFunc.Size = new System.Drawing.Size(38, 17);
            this.cb_LogCOMFunc.TabIndex = 21;
            this.cb_LogCOMFunc.Text = "Log";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(12, 162);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(110, 13);
            this.label8.TabIndex = 20;
            this.label8.Text = "COM Function Traces:";
            // 
            // cb_ShowDeviceParseFunc
            // 
            this.cb_ShowDeviceParseFunc.AutoSize = true;
            this.cb_ShowDeviceParseFunc.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_ShowDeviceParseFunc.Location = new System.Drawing.Point(224, 139);
            this.cb_ShowDeviceParseFunc.Name = "cb_ShowDeviceParseFunc";
            this.cb_ShowDeviceParseFunc.Size = new System.Drawing.Size(47, 17);
            this.cb_ShowDeviceParseFunc.TabIndex = 19;
            this.cb_ShowDeviceParseFunc.Text = "Show";
            // 
            // cb_LogDeviceParseFunc
            // 
            this.cb_LogDeviceParseFunc.AutoSize = true;
            this.cb_LogDeviceParseFunc.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_LogDeviceParseFunc.Location = new System.Drawing.Point(160, 139);
            this.cb_LogDeviceParseFunc.Name = "cb_LogDeviceParseFunc";
            this.cb_LogDeviceParseFunc.Size = new System.Drawing.Size(38, 17);
            this.cb_LogDeviceParseFunc.TabIndex = 18;
            this.cb_LogDeviceParseFunc.Text = "Log";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(12, 139);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(114, 13);
            this.label7.TabIndex = 17;
            this.label7.Text = "Device Parsing Traces:";
            // 
            // cb_ShowDeviceFunc
            // 
            this.cb_ShowDeviceFunc.AutoSize = true;
            this.cb_ShowDeviceFunc.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_ShowDeviceFunc.Location = new System.Drawing.Point(224, 116);
            this.cb_ShowDeviceFunc.Name = "cb_ShowDeviceFunc";
            this.cb_ShowDeviceFunc.Size = new System.Drawing.Size(47, 17);
            this.cb_ShowDeviceFunc.TabIndex = 16;
            this.cb_ShowDeviceFunc.Text = "Show";
            // 
            // cb_LogDeviceFunc
            // 
            this.cb_LogDeviceFunc.AutoSize = true;
            this.cb_LogDeviceFunc.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_LogDeviceFunc.Location = new System.Drawing.Point(160, 116);
            this.cb_LogDeviceFunc.Name = "cb_LogDeviceFunc";
            this.cb_LogDeviceFunc.Size = new System.Drawing.Size(38, 17);
            this.cb_LogDeviceFunc.TabIndex = 15;
            this.cb_LogDeviceFunc.Text = "Log";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 116);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(120, 13);
            this.label6.TabIndex = 14;
            this.label6.Text = "Device Function Traces:";
            // 
            // cb_ShowPortFunc
            // 
            this.cb_ShowPortFunc.AutoSize = true;
            this.cb_ShowPortFunc.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_ShowPortFunc.Location = new System.Drawing.Point(224, 93);
            this.cb_ShowPortFunc.Name = "cb_ShowPortFunc";
            this.cb_ShowPortFunc.Size = new System.Drawing.Size(47, 17);
            this.cb_ShowPortFunc.TabIndex = 13;
            this.cb_ShowPortFunc.Text = "Show";
            // 
            // cb_LogPortFunc
            // 
            this.cb_LogPortFunc.AutoSize = true;
            this.cb_LogPortFunc.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_LogPortFunc.Location = new System.Drawing.Point(160, 93);
            this.cb_LogPortFunc.Name = "cb_LogPortFunc";
            this.cb_LogPortFunc.Size = new System.Drawing.Size(38, 17);
            this.cb_LogPortFunc.TabIndex = 12;
            this.cb_LogPortFunc.Text = "Log";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 93);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(105, 13);
            this.label5.TabIndex = 11;
            this.label5.Text = "Port Function Traces:";
            // 
            // LogFileLimit
            // 
            this.LogFileLimit.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LogFileLimit.Location = new System.Drawing.Point(117, 256);
            this.LogFileLimit.Name = "LogFileLimit";
            this.LogFileLimit.Size = new System.Drawing.Size(76, 20);
            this.LogFileLimit.TabIndex = 10;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 256);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(92, 13);
            this.label4.TabIndex = 9;
            this.label4.Text = "Log File Limit (MB):";
            // 
            // cb_ShowRDport
            // 
            this.cb_ShowRDport.AutoSize = true;
            this.cb_ShowRDport.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_ShowRDport.Location = new System.Drawing.Point(224, 70);
            this.cb_ShowRDport.Name = "cb_ShowRDport";
            this.cb_ShowRDport.Size = new System.Drawing.Size(47, 17);
            this.cb_ShowRDport.TabIndex = 8;
            this.cb_ShowRDport.Text = "Show";
            // 
            // cb_LogRDport
            // 
            this.cb_LogRDport.AutoSize = true;
            this.cb_LogRDport.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_LogRDport.Location = new System.Drawing.Point(160, 70);
            this.cb_LogRDport.Name = "cb_LogRDport";
            this.cb_LogRDport.Size = new System.Drawing.Size(38, 17);
            this.cb_LogRDport.TabIndex = 7;
            this.cb_LogRDport.Text = "Log";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 70);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(103, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "RD Port Read/Write:";
            // 
            // cb_ShowEVport
            // 
            this.cb_ShowEVport.AutoSize = true;
            this.cb_ShowEVport.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_ShowEVport.Location = new System.Drawing.Point(224, 47);
            this.cb_ShowEVport.Name = "cb_ShowEVport";
            this.cb_ShowEVport.Size = new System.Drawing.Size(47, 17);
            this.cb_ShowEVport.TabIndex = 5;
            this.cb_ShowEVport.Text = "Show";
            // 
            // cb_LogEVport
            // 
            this.cb_LogEVport.AutoSize = true;
            this.cb_LogEVport.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_LogEVport.Location = new System.Drawing.Point(160, 47);
            this.cb_LogEVport.Name = "cb_LogEVport";
            this.cb_LogEVport.Size = new System.Drawing.Size(38, 17);
            this.cb_LogEVport.TabIndex = 4;
            this.cb_LogEVport.Text = "Log";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 47);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(101, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "EV Port Read/Write:";
            // 
            // cb_ShowINport
            // 
            this.cb_ShowINport.AutoSize = true;
            this.cb_ShowINport.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_ShowINport.Location = new System.Drawing.Point(224, 24);
            this.cb_ShowINport.Name = "cb_ShowINport";
            this.cb_ShowINport.Size = new System.Drawing.Size(47, 17);
            this.cb_ShowINport.TabIndex = 2;
            this.cb_ShowINport.Text = "Show";
            // 
            // cb_LogINport
            // 
            this.cb_LogINport.AutoSize = true;
            this.cb_LogINport.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_LogINport.Location = new System.Drawing.Point(160, 24);
            this.cb_LogINport.Name = "cb_LogINport";
            this.cb_LogINport.Size = new System.Drawing.Size(38, 17);
            this.cb_LogINport.TabIndex = 1;
            this.cb_LogINport.Text = "Log";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(98, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "IN Port Read/Write:";
            // 
            // cb_Simulation
            // 
            this.cb_Simulation.AutoSize = true;
            this.cb_Simulation.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cb_Simulation.Location = new System.Drawing.Point(8, 298);
            this.cb_Simulation.Name = "cb_Simulation";
            this.cb_Simulation.Size = new System.Drawing.Size(310, 17);
            this.cb_Simulation.TabIndex = 1;
            this.cb_Simulation.Text = "Enable Simulation <Simulator has to be launched separately.>";
            this.m_toolTip.SetToolTip(this.cb_Simulation, "Check to enable simulation.\\nSimulator has be launched separately.");
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.Location = new System.Drawing.Point(245, 325);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            // 
            // btnApply
            // 
            this.btnApply.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnApply.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnApply.Location = new System.Drawing.Point(160, 325);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(75, 23);
            this.btnApply.TabIndex = 3;
            this.btnApply.Text = "Apply";
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // CDebugOptionsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(329, 361);
            this.ControlBox = false;
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.cb_Simulation);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "CDebugOptionsForm";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "DebugOptionsForm";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.CDebugOptionsForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }

}
