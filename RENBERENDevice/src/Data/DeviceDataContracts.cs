/*
 * Defines the message shapes the device layer serializes, as nested data-contract classes: EMV tag
 * lists, signature points, request objects built from Request and RequestType strings, and error
 * details. Each field marked DataMember is written under its own field name unless a Name is
 * given, so renaming a field changes the wire format.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;

namespace RENBEREN.Device.Data
{
    public class DeviceDataContracts
    {
        [DataContract]
        public class EMVTags
        {
            /// <summary>
            /// The Name makes this list appear as "emvtags" on the wire while the field stays named
            /// tag; each entry keeps tag, length and value as strings.
            /// </summary>
            [DataMember(Name = "emvtags")]
            public List<EMVTag> tag;
        }

        [DataContract]
        public class EMVTag
        {
            [DataMember]
            public string tag;

            [DataMember]
            public string length;

            [DataMember]
            public string value;
        }

        [DataContract]
        public class SigPoints
        {
            /// <summary>
            /// Serialized as "sigpoints"; each entry is a System.Drawing.Point with integer X and
            /// Y.
            /// </summary>
            [DataMember(Name = "sigpoints")]
            public List<Point> points;
        }

        [DataContract]
        public class LoadFile
        {
            [DataMember]
            public string Request;

            [DataMember]
            public string RequestType;

            [DataMember]
            public string File;

            [DataMember]
            public string FileType;

            /// <summary>
            /// A bool member, so it is written as true or false rather than as text.
            /// </summary>
            [DataMember]
            public bool Activate;
        }

        [DataContract]
        public class DisplayForm
        {
            [DataMember]
            public string Request;

            [DataMember]
            public string RequestType;

            [DataMember]
            public string File;

            [DataMember]
            public string ElementType;

            [DataMember]
            public string TextElementId;

            [DataMember]
            public string Prompt;
        }

        [DataContract]
        public class EnableKeyedEntry
        {
            [DataMember]
            public string Request;

            [DataMember]
            public string RequestType;

            [DataMember]
            public string File;

            /// <summary>
            /// PromptId and FormatId are ints and serialize as numbers, while MinInput and MaxInput
            /// below are strings and serialize as quoted text.
            /// </summary>
            [DataMember]
            public int PromptId;

            [DataMember]
            public int FormatId;

            [DataMember]
            public string MinInput;

            [DataMember]
            public string MaxInput;
        }

        [DataContract]
        public class EnableCardReaders
        {
            [DataMember]
            public string Request;

            [DataMember]
            public string RequestType;

            [DataMember]
            public string Readers;

            [DataMember]
            public string Prompt;

            /// <summary>
            /// These names are lower-case, unlike Request and Readers, and serialization uses them
            /// exactly, so the other side must match that case.
            /// </summary>
            [DataMember]
            public string amount;

            [DataMember]
            public string transactionType;

            [DataMember]
            public int fallback;
        }

        [DataContract]
        public class EnablePINEntry
        {
            [DataMember]
            public string Request;

            [DataMember]
            public string RequestType;

            [DataMember]
            public string Prompt;
        }

        [DataContract]
        public class ErrorInfo
        {
            [DataMember]
            public int errorType;

            [DataMember]
            public string errorCodeType;

            [DataMember]
            public int errorResponseCode;
        }
    }
}
