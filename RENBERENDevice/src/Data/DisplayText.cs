/*
 * Holds five display lines for serialization; each starts empty, so an unset line is written as ""
 * rather than null.
 */
using System.Runtime.Serialization;

namespace RENBEREN.Device.Data
{
    [DataContract]
    public class DisplayText
    {
        [DataMember]
        internal string line1 = "";

        [DataMember]
        internal string line2 = "";

        [DataMember]
        internal string line3 = "";

        [DataMember]
        internal string line4 = "";

        [DataMember]
        internal string line5 = "";
    }
}
