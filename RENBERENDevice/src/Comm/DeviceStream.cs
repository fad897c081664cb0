/*
 * Base class for device byte streams. Subclasses implement connecting, disconnecting and sending,
 * while this class holds a 2048-byte buffer, a message handler, a device number, the port-open
 * flag and the last message bytes, and raises stream and message-sent events. Dispose(bool) only
 * sets the disposed flag when called with true. The finalizer passes false, so it changes nothing
 * here.
 */
using System;
using RENBEREN.Device.Events;

namespace RENBEREN.Device.Comm
{
    public abstract class DeviceStream : IDeviceStream, IDisposable
    {
        #region Reference Objects
        protected byte[] m_byBuff = new byte[2048];

        protected IMessageHandler _messageHandler = null;

        protected Int32 _device;
        #endregion
        #region Member Variable
        bool disposed = false;

        Byte[] messageBytes = null;
        bool portOpen = false;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DeviceStream));
        #endregion

        #region Constructor
        public DeviceStream()
        {
            // Loads the log4net XML configuration each time any subclass instance is constructed.
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");
            Log.Info("Exit");
        }
        #endregion


        #region Public Members
        #region Events
        public event DeviceStreamEventHandler DeviceStreamEvent;
        public void OnDeviceStreamEvent(DeviceStreamEventArgs e)
        {
            // The null check skips raising the event when no handler is subscribed.
            if (DeviceStreamEvent != null)
                DeviceStreamEvent(this, e);
        }
        #region MessageSentEvent
        public event MessageSentEventHandler MessageSentEvent;
        public void OnMessageSentEvent(MessageSentEventArgs e)
        {
            if (MessageSentEvent != null)
                MessageSentEvent(this, e);
        }
        #endregion
        #endregion
        #region Properties
        public bool PortOpen
        {
            get { return this.portOpen; }
            set { this.portOpen = value; }
        }
        public Byte[] MessageBytes
        {
            get { return this.messageBytes; }
            set { this.messageBytes = value; }
        }
        #endregion

        #region Abstract Members
        public abstract bool connect();
        public abstract bool Disconnect();
        /// <summary>
        /// Note the argument order: length comes before offset, unlike the usual buffer, offset,
        /// count order.
        /// </summary>
        public abstract void SendBytes(byte[] msg, int len, int offset);
        #endregion

        #region IDisposables
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer no longer runs for this object.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first disposing call do nothing, because the flag stays set.
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.disposed = true;
                }
            }
        }

        ~DeviceStream()
        {
            Dispose(false);
        }
        #endregion
        #endregion
    }
}
