using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Schema;
using System.Xml.Serialization;
using RENBEREN.Device.Events;
using RENBEREN.Device.Util;

namespace RENBEREN.Device.Terminal.Telium.RBA
{
    /// <summary>
    /// ConfigurationManager provides logic to update POS with applications and data..
    /// For RBA only!!!
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// Log4Net logger.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ConfigurationManager));
        //
        private TeliumManager m_TeliumManager;
        private CfgDM dmcfg;
        // Device specific configuration.
        private Device terminalCfg;
        // All DATs in the data manager config file.
        private DAT[] dats;
        // All RIDs in the data manager config file.
        private RID[] rids;
        // Used to communicate between OnDevice and download methods.
        private DownloadEventArgs m_DownloadEventArgs = null;
        /// <summary>
        /// The System config file within the config file.
        /// </summary>
        public CfgDM DMCfg { get { return dmcfg; } }

        /// <summary>
        /// The terminal config section for this device.
        /// </summary>
        public Device TerminalCfg { get { return terminalCfg; } }

        /// <summary>
        /// Return RIDs configured in data maneger config file.
        /// </summary>
        public RID[] RIDs { get { return rids; } }

        /// <summary>
        /// Return DATs configured in data maneger config file.
        /// </summary>
        public DAT[] DATs { get { return dats; } }

        /// <summary>
        /// The Current version we accept for a device.
        /// </summary>
        private static string RBA_VER = "1602";
        private static string APP_VER = "APP_VER";
        //
        private readonly object key = new object();
        private volatile object onlineLock = new object();
        private volatile object offlineLock = new object();

        //
        public ConfigurationManager(TeliumManager tlmmgr)
        {
            // Initialize logging.
            log4net.Config.XmlConfigurator.Configure();
            //
            m_TeliumManager = tlmmgr;
            // Effect OnDevice action.
            m_TeliumManager.MessageHandler.OnOnline += OnOnline;
            // Effect OnDevice action.
            m_TeliumManager.MessageHandler.OnOffline += OnOffline;
            // Subscribe to download complete event.
            m_TeliumManager.MessageHandler.Download += new DownloadEventHandler(DownloadComplete);
            Log.Info("New instance.");
        }

        /// <summary>
        /// Changes at runtime for eclipse compilation.
        /// When running message handler class is not the one created and help by this class.
        /// We have to attach it with the one we use for the connection.
        /// </summary>
        public void Initialize()
        {
            Log.Info("Enter");
            // Removing first keeps each handler attached only once, even when Initialize is called
            // again on the same handler object.
            m_TeliumManager.MessageHandler.OnOnline -= OnOnline;
            // Effect OnDevice action.
            m_TeliumManager.MessageHandler.OnOffline -= OnOffline;
            // Subscribe to download complete event.
            m_TeliumManager.MessageHandler.Download -= new DownloadEventHandler(DownloadComplete);
            //
            m_TeliumManager.MessageHandler.OnOnline += OnOnline;
            // Effect OnDevice action.
            m_TeliumManager.MessageHandler.OnOffline += OnOffline;
            // Subscribe to download complete event.
            m_TeliumManager.MessageHandler.Download += new DownloadEventHandler(DownloadComplete);
            Log.Info("Exit");
        }

        /// <summary>
        /// Configures the terminal's software and settings.
        /// </summary>
        /// <param name="term">Terminal number as described in the configuration file.</param>
        public void ConfigureTerminal (string term)
        {
            Log.Info("Enter");
            if (!Directory.Exists(RENBEREN.Properties.Settings.Default.DataFolder))
            {
                Log.Warn("Data Folder Missing!");
                return;
            }

            // If we can't get version - err..
            if (m_TeliumManager.DeviceInfo != null
                && m_TeliumManager.DeviceInfo.ContainsKey(APP_VER)
                && m_TeliumManager.DeviceInfo[APP_VER].Equals(RBA_VER))
            {

                // Check terminal xml interface/RENBEREN.Device/Terminal/Telium/RBA/terminal.xml
                string fileName = RENBEREN.Properties.Settings.Default.DataFolder + RENBEREN.Properties.Settings.Default.CfgDMXml;
                // device is null when no entry matches term: there is nothing to configure.
                Device device = loadCfgFile(fileName, term);
                if (device == null)
                {
                    Log.Warn("Terminal missing in configuration file: " + term);
                    return;
                }
                //
                string dataPackage = device.DataPackage;
                string dPLoc = device.DPLocation;

                //download Data Package
                LoadFile(dataPackage, dPLoc, true);
                // Set dynamica device parameters
                setParms();
                // Short pauses between commands give the terminal time to handle each one before
                // the next.
                System.Threading.Thread.Sleep(100);
                // Set EMV params
                setEmvCfg(device.EmvCfg);
                System.Threading.Thread.Sleep(100);

            }
            Log.Info("Exit");
        }
       
        /// <summary>
        /// Read device configuration file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="device"></param>
        /// <returns></returns>
        private Device loadCfgFile(String fileName, String device)
        {
            Log.Info("Enter");
            Device software = null;
            XmlSerializer serializer = new XmlSerializer(typeof(CfgDM));
            // Unknown nodes and attributes are passed to empty handlers, so extra XML in the file
            // is ignored.
            serializer.UnknownNode += new XmlNodeEventHandler(serializer_UnknownNode);
            serializer.UnknownAttribute += new XmlAttributeEventHandler(serializer_UnknownAttribute);
            using (FileStream fs = new FileStream(fileName, FileMode.Open))
            {
                dmcfg = (CfgDM)serializer.Deserialize(fs);
            }
            // Get all configured devices/systems.
            foreach (Device system in dmcfg.Device)
            {
                // When several entries share the name, the last match wins.
                if (system.Name.Equals(device))
                {
                    software = system;
                }
            }


            Log.Info("Exit");
            // Cached only after deserialization succeeds; a missing file or bad XML throws before
            // the fields change.
            terminalCfg = software;
            // Cache DATs configured in data manager.
            dats = dmcfg.DATs;
            // Cache RIDs configured in data manager.
            rids = dmcfg.RIDs;
            return software;
        }

        /// <summary>
        /// Set the dynamic device parameters.
        /// </summary>
        private void setParms()
        {
            // SEND OFFLINE
            m_TeliumManager.MessageHandler.SendOffline();

            m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CFG_8);
            System.Threading.Thread.Sleep(100);
            // SET APPLICATION MODE 
            m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CFG_13_14);
            System.Threading.Thread.Sleep(100);
            // SET APPLICATION SELECTION - NO AUTOAPP
            m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CFG_13_11);
            System.Threading.Thread.Sleep(100);
            // SET IP SETTINGS TO PPP
            m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CFG_19_9);
            System.Threading.Thread.Sleep(100);
            // Enable PPP
            m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CFG_19);
            System.Threading.Thread.Sleep(100);
            m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CFG_21);
            System.Threading.Thread.Sleep(100);
            // GET EMV TRANS ID
            m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CFG_7_10);
            System.Threading.Thread.Sleep(100);
            // GET MANUALFALLBACK VSS SPECIFICATION
            m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CFG_3_1);
        }

        /// <summary>
        /// Set EMV Parameters using path/filename of file downloaded to terminal
        /// </summary>
        /// <param name="fn"></param>
        private void setEmvCfg(string fn)
        {
            StringBuilder sb = new StringBuilder();
            // Builds a 33.08 message with fields separated by FS (character 28), pointing the
            // terminal to the EMV file by its H: path.
            sb.Append("33.08.0000").Append((Char)28).Append("E").Append((Char)28);
            sb.Append("H:").Append(fn).Append((Char) 28);
            //
            m_TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildMessage(sb.ToString().Trim()));
        }

        private void downloadPgz() { }

        private void downloadTgz() { }

        private void downloadOgz() { }

        /// <summary>
        /// Checks terminal version by comparing app, found in config file 
        /// against terminal version. 
        /// </summary>
        /// <returns></returns>
        private bool DeviceOnline()
        {
            Log.Info("Enter");
            if (m_TeliumManager.MessageHandler == null) return false;
            lock (key)
            {
                // check terminal version
                m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.READ_14_1);
                // Blocks until DownloadComplete stores the reply and pulses key; if no reply event
                // arrives, this call never returns.
                Monitor.Wait(key);
                // m_DownloadEventArgs is read without a null check, so the pulse must come from
                // DownloadComplete, which sets it before pulsing.
                if (m_DownloadEventArgs.RawData.Length >= 29)
                {
                    // Length at loc 9 - 32 TGZ CRC
                    byte[] data = m_DownloadEventArgs.RawData;
                    // The reply may begin with STX (0x02), one ACK (0x06) or two ACKs; loc skips
                    // that prefix so the field offsets below line up. Example: reply 06 06 ...
                    // gives loc 3, so the checksum starts at byte 12.
                    int loc = data[0] == RBAProtocolConst.STX ? 1 : data[0] == RBAProtocolConst.ACK ? data[1] == RBAProtocolConst.ACK ? 3 :2:0;
                    byte[] crc = new byte[16];
                    // Copies the 16 bytes that start 9 bytes after the prefix; the length check
                    // above guarantees at least 29 bytes, so for loc up to 3 the copy stays within
                    // the buffer.
                    Buffer.BlockCopy(data, loc + 9, crc, 0, 16);
                    Log.Info("Remote TGZ CRC value: " + Conversion.ByteArrayToHexString(crc, true));
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Return terminal online/offline status.
        /// </summary>
        /// <returns></returns>
        public bool TerminalStatus()
        {
            Log.Info("Enter");
            return DeviceOnline();
        }

        /// <summary>
        /// Apply TGZ file optain from manufacturer.
        /// File name and path is given in the configuration file.
        /// Will activat too after download.
        /// </summary>
        /// <param name="fn"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public int LoadFile(String fn, String path, Boolean activate)
        {
            Log.Info("Enter");
            String localFnm = Path.GetFileName(path + fn).ToUpper();
            byte[] fileInBytes;
            int length;
            lock (key)
            {
                // check terminal version
                m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.READ_14_1);
                Monitor.Wait(key);
                if (m_DownloadEventArgs.RawData.Length >= 29)
                {
                    byte[] data = m_DownloadEventArgs.RawData;
                    int loc = data[0] == RBAProtocolConst.STX ? 1 : data[0] == RBAProtocolConst.ACK ? data[1] == RBAProtocolConst.ACK ? 3 : 2 : 0;
                    // Takes everything after the 9-byte field header as the stored checksum text,
                    // with 13 bytes left out of the length; for a 45-byte reply that is 32
                    // characters.
                    byte[] rstr = new byte[data.Length - 13];
                    Buffer.BlockCopy(data, loc + 9, rstr, 0, data.Length - 13);
                    string stgz = System.Text.Encoding.ASCII.GetString(rstr);
                    byte[] rcrc = null;
                    try
                    {
                        // A reply that is not valid Base64 leaves rcrc null, so the package is
                        // downloaded again instead of throwing.
                        rcrc = Convert.FromBase64String(stgz);
                    }
                    catch { }
                    // CRC sent in download config section is in HEX on the PC side
                    if (rcrc != null && rcrc.Length > 0)
                    {
                        // Length at loc 9 - 32 TGZ CRC
                        byte[] lcrc = Conversion.FileCRC((path + fn).ToUpper());
                        Log.Info(localFnm + ": Remote CRC: " + Conversion.ByteArrayToHexString(rcrc, true));
                        Log.Info(localFnm + ": Local  CRC: " + Conversion.ByteArrayToHexString(lcrc, true));
                        // Returns 0 only when the terminal's stored checksum matches the local
                        // file, so the download and reboot are skipped; the file is not opened on
                        // this path.
                        if (Conversion.ArraysEqual(rcrc, lcrc))
                        {
                            Log.Info("Data Package up-to-date");
                            return 0;
                        }
                    }
                }
            }
            FileStream fs = File.OpenRead(path + fn);
            // Keep this at 8-bit format as it is written out as the image
            // it is converted to 7-bit only when download is initiated
            fileInBytes = new byte[fs.Length];
            length = fileInBytes.Length;
            // Open file.
            // File read operation performed without a begin/end invoke construct.
            // This operation is slow enough that we can afford to block here.
            // Blocking here also helps keep the file reader semi-sequential.
            if (fileInBytes != null && length > 0)
            {
                try
                {
                    try
                    {
                        // Parameter file reader into byte stream.
                        fs.Read(fileInBytes, 0, length);
                        Log.Info("Done reading from stream");
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Exception at stream read", ex);
                        return -1;
                    }
                }
                finally
                {
                    fs.Close();
                }
                // Begin writing file.
                try
                {
                    // Convert to 7bit
                    byte[] fileIn7Bit = Conversion.Convert7bitTo8bit(fileInBytes);
                    int length7 = fileIn7Bit.Length;
                    // send OGZ
                    // TGZ file type: TGZ
                    if (length7 <= 4063)
                    {
                        // Single packet Message
                        byte[] packet = MessageBuilder.Build62HeaderPacket(localFnm, fileIn7Bit, "0801");
                        // Await message receipt.
                        try
                        {
                            m_TeliumManager.MessageHandler.DirectIO(packet);
                            Log.Info(Conversion.ByteArrayToHexString(packet, 0, packet.Length, true));
                            System.Threading.Thread.Sleep(100);
                            Log.Info("Done waiting");
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Send Message Failed!", ex);
                            return -1;
                        }
                    }
                    // send TGZ
                    else
                    {
                        //Header 
                        int messageNumber = 2801;
                        int idx = 0;
                        byte[] filex = new Byte[4063];
                        Buffer.BlockCopy(fileIn7Bit, idx, filex, 0, 4063);
                        byte[] headerPacket = MessageBuilder.Build62HeaderPacket(localFnm, filex, "1801");
                        m_TeliumManager.MessageHandler.DirectIO(headerPacket);
                        // The longer pause after the header packet gives the terminal time before
                        // middle packets arrive.
                        System.Threading.Thread.Sleep(500);

                        idx += 4063;
                        messageNumber++;
                        // Message number(REF) should be incremented for response
                        while ((length7 - idx) > 4063)
                        {
                            byte[] filed = new Byte[4063];
                            Buffer.BlockCopy(fileIn7Bit, idx, filed, 0, 4063);
                            // Middle packages
                            byte[] middlePacket = MessageBuilder.Build62Packet(filed, messageNumber);
                            m_TeliumManager.MessageHandler.DirectIO(middlePacket);
                            System.Threading.Thread.Sleep(100);
                            idx += 4063;
                            messageNumber++;
                            // Wraps the message number back to 2801 before it reaches 2899,
                            // keeping every middle packet within 2801 to 2898.
                            if (messageNumber == 2899) messageNumber = 2801;
                        }
                        byte[] fileRest = new Byte[length7 - idx];
                        Buffer.BlockCopy(fileIn7Bit, idx, fileRest, 0, length7 - idx);
                        // Final packet
                        byte[] finalPacket = MessageBuilder.Build62Packet(fileRest, messageNumber + 1000);
                        lock (key)
                        {
                            // Sent under the lock, so the reply's pulse cannot come before the
                            // wait.
                            m_TeliumManager.MessageHandler.DirectIO(finalPacket);
                            // Await message receipt.
                            Monitor.Wait(key);
                        }
                        // The checksum is recomputed from the local file and stored on the
                        // terminal as Base64, the same form LoadFile decodes on the next run.
                        byte[] crcs = Conversion.FileCRC((path + fn).ToUpper());
                        string synced = Convert.ToBase64String(crcs);
                        byte[] syncs =  Encoding.ASCII.GetBytes(synced);
                        byte[] synlv = new byte[RBAProtocolConst.TEML_14_1.Length+syncs.Length];
                        Buffer.BlockCopy(RBAProtocolConst.TEML_14_1, 0, synlv, 0, RBAProtocolConst.TEML_14_1.Length);
                        Buffer.BlockCopy(syncs, 0, synlv, RBAProtocolConst.TEML_14_1.Length, syncs.Length);
                        byte[] syncCRC = MessageBuilder.BuildMessage(synlv);
                        // Take it offline
                        lock (offlineLock)
                        {
                            m_TeliumManager.MessageHandler.SendOffline();
                            Monitor.Wait(offlineLock);
                        }
                        lock (key)
                        {
                            //  Save CRC.
                            m_TeliumManager.MessageHandler.DirectIO(syncCRC);
                            Monitor.Wait(key);
                        }
                        // Waits for OnOnline before the reboot so the terminal is back online when
                        // REBOOT is sent.
                        lock (onlineLock)
                        {
                            m_TeliumManager.MessageHandler.SendOnline();
                            Monitor.Wait(onlineLock);
                        }
                        //Reset download event receiver.
                        m_DownloadEventArgs = null;
                        //Activate.
                        if (activate)
                        {
                            Log.Debug("Done with download. Reboot device");
                            m_TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.REBOOT);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Exception updating pin pad", ex);
                    return -1;
                }
                Log.Info("Exit");
                return 1;
            }
            Log.Info("Invalid file length");
            return -1;
        }
        /// <summary>
        /// Event handler for download events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DownloadComplete(Object sender, DownloadEventArgs e)
        {
            Log.Info("Enter");
            // Stores the reply under key before pulsing, so the waiting thread sees the new
            // arguments once it wakes.
            lock (key)
            {
                m_DownloadEventArgs = e;
                Monitor.Pulse(key);
            }
            Log.Info("Exit");
        }

        /// <summary>
        /// Event handler for online event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOnline(Object sender, EventArgs e)
        {
            Log.Info("On OnOnline");
            lock (onlineLock)
            {
                Monitor.Pulse(onlineLock);
            }
        }

        /// <summary>
        /// Event handler for offline event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOffline(Object sender, EventArgs e)
        {
            // This also handles the offline event, although the log text reads OnOnline.
            Log.Info("On OnOnline");
            lock (offlineLock)
            {
                Monitor.Pulse(offlineLock);
            }
        }

        /// <summary>
        /// Event handler for unknown xml nodes.
        /// </summary>
        /// <param name="sender">Nodehandler</param>
        /// <param name="e">Node value</param>
        private void serializer_UnknownNode(object sender, XmlNodeEventArgs e)
        {}

        /// <summary>
        /// Event handler for unknown xml attributes.
        /// </summary>
        /// <param name="sender">Nodehandler</param>
        /// <param name="e">eARGS</param>
        private void serializer_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {}
    }
}
