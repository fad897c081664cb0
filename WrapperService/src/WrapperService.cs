/*
 * Windows service that runs a PosClientProxy on a worker thread once the internet connection is
 * reported up, and drops or recreates it as the machine suspends and resumes. OnStart starts a
 * background thread running a hidden form's message loop to receive power events, makes the first
 * start attempt, then starts a one-minute wake timer. On Suspend the proxy is disposed and the
 * field set to null; on Resume and on each timer tick a null field triggers a new start.
 * powerModeChangedLock serializes those paths and the timer teardown in OnStop.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using SdkWsWrapper.pos;
using SdkWsWrapper.pos.ws;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using Environment = System.Environment;

namespace WrapperService
{
    public partial class WrapperService : ServiceBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WrapperService));
        /// <summary>
        /// Taken by the power handler, the timer callback and OnStop; because it is static, every
        /// instance shares it.
        /// </summary>
        private static volatile object powerModeChangedLock = new object();

        private Thread _thread;

        /// <summary>
        /// Null before a successful start and after a suspend; the resume handler and the timer
        /// treat null as the signal to start again.
        /// </summary>
        private volatile PosClientProxy posClientProxy = null;
        private System.Threading.Timer _wakeTimer = null;
        private System.ComponentModel.IContainer components = null;

        #region InternetGetConnectedState Import
        /// <summary>
        /// Returns true when WinINet reports a connection and writes the connection flags into
        /// lpdwFlags; dwReserved is passed as 0.
        /// </summary>
        [DllImport("WININET", CharSet = CharSet.Auto)]
        private static extern bool InternetGetConnectedState(ref Network.InternetConnectionState lpdwFlags, int dwReserved);
        #endregion InternetGetConnectedState Import

        public WrapperService()
        {
            Log.Info("WrapperService: before InitializeComponent()");

            InitializeComponent();
            
            Log.Info("WrapperService: after InitializeComponent()");
        }

        protected override void OnStart(string[] args)
        {
            Log.Info("Entering OnStart()");

            Log.Info("Starting SystemEvents pump");

            try
            {
                // The form's loop needs its own thread because OnStart must return to the service
                // manager; IsBackground keeps it from holding the process open. A failure here is
                // only logged, so the service runs without power events.
                new Thread(RunMessagePump) { IsBackground = true }.Start();
            }
            catch (Exception error)
            {
                Log.Info("Failed to start SystemEvents pump");
                Log.Error("Exception: ", error);
            }

            try
            {
            // Rethrowing makes the service fail to start, unlike the message-pump failure above.
            StartWrapperService();

            }catch(Exception er)
            {
                Log.Error("Exception: " + er.Message);
                throw;
            }
            Log.Info("Initializing Wake Timer");

            try
            {
                // The timer starts after the first attempt, so when there was no internet at start
                // the first retry comes 60 seconds later.
                InitWakeTimer();
            }
            catch (Exception error)
            {
                Log.Info("Failed to initialize Wake Timer");
                Log.Error("Exception: " + error.Message);

                throw;
            }
            Log.Info("OnStart:Service Started");
        }

        protected override void OnStop()
        {
            Log.Info("Entering OnStop");

            try
            {
                // Timeout.Infinite for both values stops further
                // callbacks before the timer is disposed. Under the lock, so a power event does not
                // use the timer while it is disposed.
                lock (powerModeChangedLock)
                {
                    _wakeTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _wakeTimer.Dispose();
                    _wakeTimer = null;
                }
            }
            catch (Exception error)
            {
                Log.Info("Failed to stop Wake Timer");
                Log.Error("Exception: ", error);
            }

            try
            {
                Log.Info("Stopping SystemEvents pump");
                // Application.Exit closes the hidden form, ending Application.Run in
                // RunMessagePump; its FormClosing handler unhooks SystemEvents.
                Application.Exit();

                Log.Info("SystemEvents pump stopped");
            }
            catch (Exception error)
            {
                Log.Info("Failed to stop SystemEvents pump");
                Log.Error("Exception: ", error);
            }
            


            try
            {
                Log.Info("Checking Remote flag- " + PosSdkWebSocketServer.TFlagActive);
                Log.Info("Checking TComplete flag- " + PosSdkWebSocketServer.TComplete);
                posClientProxy.Dispose();
                Console.WriteLine(_thread.Name + " Service Stopped");
                Log.Info("Service stopped");

            }
            catch (Exception e)
            {
                Log.Error("Exception: " + e.Message);
            }
        }

        private void StartWrapperService()
        {
            // When the wait fails, neither a proxy nor a thread is created and _thread keeps any
            // earlier value.
            if (!CheckInternet()) return;
            posClientProxy = new PosClientProxy();
            _thread = new Thread(WorkerThreadFunction);
            _thread.Start();
        }

        /// <summary>
        /// Polls GetIsNetworkAvailable in a tight loop for up to 5000 ms, returning true as soon as
        /// it succeeds and false only if a final check after the timeout still fails.
        /// </summary>
        private bool CheckNetwork()
        {
            Log.Info(string.Format("GetIsNetworkAvailable: {0}", NetworkInterface.GetIsNetworkAvailable()));

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Log.Info("Waiting for network");

                var timer = new Stopwatch();

                timer.Start();

                while (!NetworkInterface.GetIsNetworkAvailable())
                {
                    if (timer.ElapsedMilliseconds >= 5000)
                    {
                        Log.Info("Network waiting timeout expired");
                        break;
                    }
                }

                timer.Stop();
                timer = null;

                Log.Info(string.Format("GetIsNetworkAvailable: {0}", NetworkInterface.GetIsNetworkAvailable()));

                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    Log.Info("Network is not available. WrapperService will not be started.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same shape as CheckNetwork over InternetGetConnectedState: it calls once to log, once to
        /// decide, then spins without sleeping for up to 5000 ms. Example: a connection appearing
        /// at 3 s ends the loop, the final check succeeds and true is returned; still down at 5 s
        /// returns false.
        /// </summary>
        private bool CheckInternet()
        {
            // Starts at zero; the API fills it, but only the boolean result is used.
            var flags = new Network.InternetConnectionState();

            Log.Info(string.Format("InternetGetConnectedState: {0}", InternetGetConnectedState(ref flags, 0)));

            if (!InternetGetConnectedState(ref flags, 0))
            {
                Log.Info("Waiting for internet connection");

                var timer = new Stopwatch();

                timer.Start();

                while (!InternetGetConnectedState(ref flags, 0))
                {
                    if (timer.ElapsedMilliseconds >= 5000)
                    {
                        Log.Info("Internet connection waiting timeout expired");
                        break;
                    }
                }

                timer.Stop();
                timer = null;

                Log.Info(string.Format("InternetGetConnectedState: {0}", InternetGetConnectedState(ref flags, 0)));

                if (!InternetGetConnectedState(ref flags, 0))
                {
                    Log.Info("Internet connection is not available. WrapperService will not be started.");
                    return false;
                }
            }

            return true;
        }

        private void WorkerThreadFunction()
        {
            Console.WriteLine(_thread.Name + " Service Started");
            try
            {
                posClientProxy.Start();

            }
            catch (Exception e)
            {
                Log.Error("Exception: " + e.Message);
                // Rethrown on this worker thread, the exception is unhandled and, under .NET's
                // default policy, ends the process.
                throw;
            }
        }

        private void RunMessagePump()
        {
            var hiddenForm = new SystemEvents.HiddenForm();

            hiddenForm.PowerModeChanged += SystemEvents_PowerModeChanged;

            // Blocks until the form closes, so the next line runs only after the loop ends.
            Application.Run(hiddenForm);

            Log.Info("SystemEvents pump started successfully");
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Stops ticks before waiting on the lock, so a tick cannot fire while the event is
            // handled; a tick already running blocks on the lock.
            _wakeTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            Log.Info("On SystemEvents_PowerModeChanged");
            Log.Info(string.Format("Mode: {0}", e.Mode));


            lock (powerModeChangedLock)
            {
                Log.Info(string.Format("posClientProxy: {0}", posClientProxy));

                if (e.Mode == PowerModes.Suspend)
                {
                    // Returning here also skips the timer restart below, so after a suspend with
                    // no proxy the timer stays stopped until the next power event.
                    if (posClientProxy == null) return;

                    posClientProxy.Dispose();
                    posClientProxy = null;
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    // May spend up to about 5 seconds inside the lock waiting for the internet
                    // check.
                    if (posClientProxy == null) StartWrapperService();
                }

                // Resets both due time and period to 60000 ms, so the next tick is a full minute
                // after this event; modes other than Suspend and Resume only reach this line.
                _wakeTimer?.Change(1000 * 60, 1000 * 60);
            }
        }

        private void InitWakeTimer()
        {
            Log.Info("On InitWakeTimer");

            // Due time and period are both 60000 ms; callbacks run on thread-pool threads.
            _wakeTimer = new System.Threading.Timer(WakeTimerCallback, null, 1000 * 60, 1000 * 60);
        }

        private void WakeTimerCallback(object state)
        {
            Log.Info("On WakeTimerCallback");
            Log.Info(string.Format("posClientProxy: {0}", posClientProxy));

            lock (powerModeChangedLock)
            {
                // Holding the lock keeps a tick and a resume from both seeing null and creating
                // two proxies.
                if (posClientProxy == null) StartWrapperService();
            }
        }

        #region Code generated by Visual Studio Designer (could be modified anytime using designer)
        /// <summary>
        /// Clean up resources being used.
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

        /// <summary>
        /// ServiceName identifies the service to the service control manager.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // WrapperService
            // 
            this.ServiceName = "WrapperService";
        }
        #endregion
    }
}
