/*
 * A zero-size, borderless, minimized form that exists only so a thread running its message loop
 * can receive Microsoft.Win32.SystemEvents power notifications. It subscribes to PowerModeChanged
 * when it loads and unsubscribes when it closes, so events are forwarded only while its loop runs.
 * Each event is logged and passed on, with its original sender and arguments, to the public
 * PowerModeChanged delegate.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace WrapperService.SystemEvents
{
    public class HiddenForm : Form
    {
        /// <summary>
        /// A plain delegate field, not an event; owners attach with +=, and it is null when nobody
        /// has, which the ?.Invoke below allows for.
        /// </summary>
        public PowerModeChangedEventHandler PowerModeChanged;

        private readonly ILog _logger = LogManager.GetLogger(typeof(HiddenForm));

        private System.ComponentModel.IContainer components = null;

        public HiddenForm()
        {
            InitializeComponent();
        }


        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // HiddenForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(0, 0);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "HiddenForm";
            this.Text = "HiddenForm";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.HiddenForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.HiddenForm_FormClosing);
            this.ResumeLayout(false);

        }

        private void HiddenForm_Load(object sender, EventArgs e)
        {
            // Subscribing in Load ties the hookup to the form's message loop actually running.
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        private void HiddenForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Unhooking here keeps the static SystemEvents from holding this form after it closes.
            Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            _logger.Info("On SystemEvents_PowerModeChanged");
            _logger.Info(string.Format("Mode: {0}", e.Mode));

            PowerModeChanged?.Invoke(sender, e);
        }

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
    }
}
