/*
 * Turns raw terminal response bytes into card and device data models, using only the logger that
 * the static constructor sets up. ParseIsoData strips leading acknowledgement bytes from a swipe
 * response and converts the rest to text. It then finds track 1 and track 2 either by their
 * sentinels or by field separators (0x1C), and fills an MsrModel, including any KSN and encrypted
 * block that follows. ParseDeviceInfo maps fixed fields of a device information reply into a
 * dictionary. ParseEMVTagsList splits separator-delimited tag entries into EmvTag objects keyed by
 * tag.
 */
using System;
using log4net;
using log4net.Config;
using RENBEREN.Device.Util;

namespace RENBEREN.Device.Terminal.Telium.RBA
{
	public class MessageParser
	{
		private static readonly ILog Log;

		/// <summary>
		/// Runs once, before the class is first used. It loads the log4net settings from the
		/// application configuration so that every parser method can log through Log.
		/// </summary>
		static MessageParser()
		{
			Log = LogManager.GetLogger(typeof(MessageParser));
			XmlConfigurator.Configure();
			Log.Info("Enter");
		}

		#region NO LONGER USED
		public static MsrModel ParseIsoDataNoLongerUsed(byte[] raw)
		{
			MsrModel model = new MsrModel();

			model.Clone = raw;

			string str = Conversion.ByteArrayToString(raw);

	        if (raw.Length < 10)
		    {
			    return model;
			}

	        // start of text = 0x02
			// end of text = 0x03
			// Field separator FS = 0x1C
			// caret seperator = ^
			// equal seperator = =
		    int stx = str.IndexOf((char) 2);
		    int etx = str.LastIndexOf((char) 3);
		    int fs1 = str.IndexOf((char) 28);
		    int cs1 = str.IndexOf('^');
		    int cs2 = str.LastIndexOf('^');
		    int es1 = str.IndexOf('=');
		    int ss1 = str.IndexOf('/') == -1 ? cs2 : str.IndexOf('/');
		    
		    model.Source = (char)raw[stx + 5];		// temp: should be string but doing char for debg
		    if (ss1 == cs2)
		    {
				model.LastName = str.Substring(cs1 + 1, ss1 - (cs1 + 1));
			}
		    else
		    {
				model.FirstName = str.Substring(cs1 + 1, ss1 - (cs1 + 1));
	    		model.LastName = str.Substring(ss1 + 1, cs2 - (ss1 + 1));
		    }

		    model.AccountNumber = str.Substring(fs1, es1 - fs1);
		    model.ExpirationDate = str.Substring(es1 + 1, 4);
		    model.ServiceCode = str.Substring(es1 + 5, 3);

		    model.Track1Data = new Byte[fs1 - (stx + 6)];
		    Array.Copy(raw, stx + 6, model.Track1Data, 0, model.Track1Data.Length);

			model.Track1DiscretionaryData = new Byte[fs1 - (cs2 + 8)];
		    Array.Copy(raw, cs2 + 8, model.Track1DiscretionaryData, 0, model.Track1DiscretionaryData.Length);

			model.Track2Data = new Byte[etx - (fs1 + 1)];
		    Array.Copy(raw, fs1 + 1, model.Track2Data, 0, model.Track2Data.Length);

			model.Track2DiscretionaryData = new Byte[etx - (es1 + 8)];
		    Array.Copy(raw, es1+ 8, model.Track2DiscretionaryData, 0, model.Track2DiscretionaryData.Length);

			return model;
		}
        #endregion

		/// <summary>
		/// The returned model always carries the input in Clone. Null input or input under 20 bytes
		/// returns a model holding only Clone.
		/// </summary>
		public static MsrModel ParseIsoData(byte[] data)
		{
			MsrModel model = new MsrModel();

			model.Clone = data;

			if (data == null || data.Length < 20)
			{
			    return model;
			}

			// A response of 20 to 39 bytes is treated as carrying no track data, so only the text
			// between the first separator and ETX is kept.
			if (data.Length < 40)
			{
				// If the first byte is STX, the offset is 0. If it is ACK, the offset is 2 when
				// the second byte is also ACK, else 1. Any other first byte gives 0.
				int index = data[0] == RBAProtocolConst.STX ? 0 : data[0] == RBAProtocolConst.ACK ? data[1] == RBAProtocolConst.ACK ? 2 : 1 : 0;

				// Copies length minus (offset + 1) bytes, which also drops the final input byte.
				// For example, 30 bytes with offset 2 give 27 bytes taken from position 2.
				byte[] b = new byte[data.Length - (index + 1)];
				System.Buffer.BlockCopy(data, index, b, 0, b.Length);

				var str = Conversion.ByteArrayToString(b);
				// Starts one past the first separator and has length ETX minus separator minus 2,
				// so the character just before ETX is left out. With the separator at 3 and ETX at
				// 14, positions 4 to 12 are kept.
				model.NonIsoDataString = str.Substring(str.IndexOf((char) 28) + 1, str.IndexOf((char) 3) - (str.IndexOf((char) 28)+2));
				// Character positions in the string are used as byte positions in b, so this reads
				// the byte five places after STX.
				model.Source = (char)b[str.IndexOf((char)0x02) + 5];		// temp: should be string but doing char for debug
				model.ServiceCode = "";
				return model;
				// FF 02 07 0A 1C 32 25 0B 1C 58 54 4E 1C 1C 03 		// no track1 or 2
				// 02 07 0A 1C 33 35 0B 1C 58 54 4E 1C 1C 03
				// Skip 2, if 6/6 skip 2, else if 6 skip 1, else 0
				// FF ending but start with 2.
			}

			int skip = data[0] == RBAProtocolConst.STX ? 0 : data[0] == RBAProtocolConst.ACK ? data[1] == RBAProtocolConst.ACK ? 2 : 1 : 0;

		    byte[] d = new byte[data.Length - (skip + 1)];
		    System.Buffer.BlockCopy(data, skip, d, 0, d.Length);
		    string str2 = Conversion.ByteArrayToString(d);

			// The presence of a track 1 '%' or track 2 ';' start sentinel decides which locating
			// rules below apply.
			model.TransmitSentinels = str2.IndexOf('%') != -1 || str2.IndexOf(';') != -1;
			model.Source = (char)d[str2.IndexOf((char) 0x02) + 5];		// temp: should be string but doing char for debug

		    // A value of 0 means track 1 is absent. Without sentinels, a 'B' counts only within
		    // the first ten characters, and a 'B' at position 0 also reads as absent.
		    int trackStart1 = model.TransmitSentinels ? (str2.IndexOf('%') != -1) ? str2.IndexOf('%') : 0 : (str2.IndexOf('B') != -1) ? (str2.IndexOf('B') < 10) ? str2.IndexOf('B') : 0 : 0;
		    // With sentinels, track 2 starts at ';'. Without them, it starts one character past
		    // the first separator.
		    int trackStart2 = model.TransmitSentinels ? (str2.IndexOf(';') != -1) ? str2.IndexOf(';') : 0 : (str2.IndexOf((char) 28) != -1) ? str2.IndexOf((char) 28) + 1 : 0;

		    // Track 1 ends at the first '?', or one character before the first separator when
		    // there are no sentinels.
		    int trackEnd1 = model.TransmitSentinels ? (str2.IndexOf('?') != -1) ? str2.IndexOf('?') : 0 : (str2.IndexOf((char)28) != -1) ? str2.IndexOf((char) 28) - 1 : 0;

			// Track 1
			if (trackStart1 > 0)
			{
				// Tracks With VXF 
				string trackData = str2.Substring(trackStart1, trackEnd1 - trackStart1);
				// The string runs from trackStart1 up to but not including trackEnd1, so it keeps
				// a leading '%' but not the closing '?'.
				model.Track1DataString = trackData;

				// The byte copy is one byte longer than trackData and includes the byte at
				// trackEnd1. With a start of 7 and an end of 50, the string has 43 characters and
				// the array has 44 bytes.
				model.Track1Data = new Byte[trackEnd1 + 1 - trackStart1];

				Buffer.BlockCopy(d, trackStart1, model.Track1Data, 0, model.Track1Data.Length);

				// Discretionary data begins 8 past the last '^': 1 for the caret, 4 for the expiry
				// and 3 for the service code.
				model.Track1DiscretionaryData = new Byte[trackEnd1 - (str2.LastIndexOf('^') + 8)];
				Buffer.BlockCopy(d, str2.LastIndexOf('^') + 8, model.Track1DiscretionaryData, 0, model.Track1DiscretionaryData.Length);

				string cardHolderName = trackData.Substring(trackData.IndexOf('^') + 1, trackData.LastIndexOf('^') - (trackData.IndexOf('^') + 1));

				model.CardHolderName = cardHolderName;

			    // A name such as "AB/CDE" splits at the '/' (position 2) into last name "AB" and
			    // first name "CDE", whose length is 6 - (2 + 1) = 3.
			    if (trackData.IndexOf('/') != -1)
			    {
			        string lname = cardHolderName.Substring(0, cardHolderName.IndexOf('/'));
			        model.LastName = lname;
			        string fname = cardHolderName.Substring(cardHolderName.IndexOf('/') + 1, cardHolderName.Length - (lname.Length + 1));
			        model.FirstName = fname;
			    }                

				// For Non VXF cards.  MagTek R Device transmits both track 1 and 2, even if Track should be missing.
                if (trackStart2 <= 0)
				{
				    // With no track 2 found, track 1 alone supplies the account fields. A ':'
				    // after the track 1 start marks an encrypted block.
				    bool isEncrypted = (str2.IndexOf(':', trackStart1) != -1);
					if (isEncrypted)
					{
					    // The KSN begins two characters past the first separator after track 1 and
					    // runs to the next ':'. The digit after that colon is the encrypted track
					    // count, and a non-digit there gives -1.
					    var separator = str2.IndexOf((char)28, trackEnd1);
					    var lastLine = str2.IndexOf((char) 3, separator);

						// KSN
					    var ksn = str2.Substring(separator + 2, str2.IndexOf(':', separator) - (separator + 2));
						model.KSN = ksn;

						model.EncryptedTracks = (int) Char.GetNumericValue(str2[str2.IndexOf(':', separator) + 1]);

						int last = str2.LastIndexOf(':');
						int etx = str2.IndexOf((char) 3);

						string encryptedData = str2.Substring(last + 1, etx - (last + 1));
						model.EncryptedData = encryptedData;
					}
					
					// The account number lies between the 'B' format code and the first '^'. After
					// the last '^' come 4 expiry characters and then 3 service code characters.
					model.AccountNumber = trackData.Substring(trackData.IndexOf('B') + 1, trackData.IndexOf('^') - (trackData.IndexOf('B') + 1));
					model.ExpirationDate = trackData.Substring(trackData.LastIndexOf('^') + 1, 4);
					model.ServiceCode = trackData.Substring(trackData.LastIndexOf('^') + 5, 3);
				}
			}

		    // Track 2 is parsed only when its start was found and an '=' occurs anywhere in the
		    // text.
		    if (trackStart2 > 0 && str2.IndexOf('=') != -1)
		    {
                bool isEncrypted = (str2.IndexOf(':', trackStart2) != -1);
                // The end marker is '?' with sentinels and encryption, ETX with sentinels alone, a
                // separator with encryption alone, and ETX otherwise.
                char trackEnd = model.TransmitSentinels ? (isEncrypted) ? '?' : (char)3 : isEncrypted ? (char)28 : (char)3;
                int endofDiscretionary = str2.LastIndexOf(trackEnd);

		        int trackStart3 = str2.IndexOf((char) 28);
		        int trackEnd2 = str2.IndexOf(trackEnd);
                // With a single separator, the track 2 string stops at the first end marker. With
                // more than one, it stops at the last separator.
                int trackEnd3 = str2.LastIndexOf((char)28) == trackStart3 ? trackEnd2 : str2.LastIndexOf((char)28);

				model.Track2DataString = str2.Substring(trackStart3 + 1, trackEnd3 - (trackStart3 + 1));

				// The +1 skips the ';' sentinel. Without sentinels, trackStart2 is already past
				// the separator, so the +1 skips one more character.
				model.AccountNumber = str2.Substring(trackStart2+1, str2.IndexOf('=') - (trackStart2 + 1));
				model.ExpirationDate = str2.Substring(str2.IndexOf('=') + 1, 4);
				model.ServiceCode = str2.Substring(str2.IndexOf('=') + 5, 3);

			    // The length comes from the separator-bounded span, but the bytes are copied
			    // starting at trackStart2.
			    model.Track2Data = new Byte[trackEnd3 - (trackStart3 + 1)];
				System.Buffer.BlockCopy(d, trackStart2, model.Track2Data, 0, model.Track2Data.Length);

                // Uses the same +8 offset as track 1, here counted from '=', and ends at the last
                // end marker.
                model.Track2DiscretionaryData = new Byte[endofDiscretionary - (str2.IndexOf('=') + 8)];
				Buffer.BlockCopy(d, str2.IndexOf('=') + 8, model.Track2DiscretionaryData, 0, model.Track2DiscretionaryData.Length);

                // Clear swipes report 0 encrypted tracks.
                model.EncryptedTracks = 0;
                // For encrypted tracks

                if (isEncrypted)
		        {
                    var separator = str2.IndexOf((char)28, endofDiscretionary);
                    var lastLine = str2.IndexOf((char)3, separator);

                    // KSN
                    var ksn = str2.Substring(separator + 1, str2.IndexOf(':', separator) - (separator + 1));
                    model.KSN = ksn;

                    model.EncryptedTracks = (int)Char.GetNumericValue(str2[str2.IndexOf(':', separator) + 1]);

                    var sep = str2.LastIndexOf(':');
                    var etx = str2.IndexOf((char)3);

                    var encryptedData = str2.Substring(sep + 1, etx - (sep + 1));
                    model.EncryptedData = encryptedData;
		        }
		    }

		    return model;
		}

		/// <summary>
		/// Takes the text after the first '.' up to ETX and splits it on separators. Positions 1,
		/// 2, 6, 7 and 8 map to the keys, so fewer than nine fields throws.
		/// </summary>
		public static System.Collections.Generic.Dictionary<string, string> ParseDeviceInfo(byte[] raw)
		{
			string str = Conversion.ByteArrayToString(raw);

            int start = str.IndexOf('.');
			// ETX 03 EOT
			int stop = str.IndexOf('\x03');

			string str2 = str.Substring(start + 1, stop - (start + 1));
			
            string[] arrTemp = str2.Split('\x1C');
			System.Collections.Generic.Dictionary<string, string> retValue = new System.Collections.Generic.Dictionary<string, string>();
			retValue.Add("TERM", arrTemp[1]);
			retValue.Add("SN", arrTemp[2]);
			retValue.Add("SM_VER", arrTemp[6]);
			retValue.Add("OS_VER", arrTemp[7]);
			retValue.Add("APP_VER", arrTemp[8]);

			return retValue;
		}

		#region EMV TAGS PARSING 5/21/2015 BEGIN.  EMV TAGS PARSING must be done on the device module. If not, the RBA gets bogged down and times out.
		/// <summary>
		/// Each entry over three characters is parsed as: one skipped character, the tag up to the
		/// first ':', the length up to the second ':', and the value starting two past that colon.
		/// Shorter entries, such as empties between adjacent separators, are skipped.
		/// </summary>
		public static System.Collections.Generic.Dictionary<string, EmvTag> ParseEMVTagsList(string data)
		{
			string strTemp = data.Substring(data.IndexOf('\x1C') + 1, data.IndexOf('\x03') - data.IndexOf('\x1C') - 1);
			int first = strTemp.IndexOf('\x1C');
			int last = strTemp.LastIndexOf('\x1C');
			string[] strArray = strTemp.Split('\x1C');
			System.Collections.Generic.Dictionary<string, EmvTag> retVal = new System.Collections.Generic.Dictionary<string, EmvTag>(strArray.Length);
			foreach (var tlv in strArray)
			{
				// Any parse failure, including a repeated tag that makes Add throw, discards the
				// whole list and returns null.
				try
				{
					//1C 1C 3A 34312259 3A 41323230302E4E38333700000000000000000000000000000000000000000000303030303030 03
					if (tlv.Length > 3)
					{
						string keystr = tlv.Substring(1, tlv.IndexOf(':') - 1);
						string lenstr = tlv.Substring(tlv.IndexOf(':') + 1, tlv.IndexOf(':', tlv.IndexOf(':') + 1) - (tlv.IndexOf(':') + 1));
						string valuestr = tlv.Substring(tlv.IndexOf(':', tlv.IndexOf(':') + 1) + 2);

						EmvTag tag = new EmvTag(keystr, lenstr, valuestr);
						retVal.Add(keystr, tag);

						// Only the tag and its length: values carry card data (PAN, track 2 equivalent).
						Log.Debug(tag.Tag + ":" + tag.Length);
					}
				}
				catch (ArgumentOutOfRangeException x)
				{
					Log.Info("ArgumentOutOfRangeException", x);
					return null;
				}
				catch (Exception ex)
				{
					Log.Info("Exception", ex);
					return null;
				}
			}

			// Logs only the tag keys, not the values.
			Log.Debug(string.Join(",", retVal.Keys));

			return retVal;
		}
		#endregion EMV TAGS PARSING 5/21/2015
	}
}
