/*
 * Keeps the days before password expiry on which reminders go out, both as an integer list for
 * code and as a comma-separated string for XML. The serializer skips the list and uses only the
 * string attribute. Reading the string builds it from the list, and writing it refills the list,
 * so either form can be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace MitaNix.PeopleMinder.Configuration
{
    [Serializable]
    public class ConfigurationSchedule
    {
        /// <summary>
        /// day on which password expiration notification should be sent
        /// </summary>
        [XmlIgnore()]
        public List<int> DaysBeforeExpiration = new List<int>();

        /// <summary>
        /// gets/sets days as an attribute, such as 14,7,5,3,2,1
        /// </summary>
        [XmlAttribute("DaysBeforeExpirationToSend")]
        public string DaysBeforeExpirationToSend
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                foreach (int i in DaysBeforeExpiration)
                {
                    // A comma goes before every number except the first, so the list 7,5,3 gives
                    // "7,5,3".
                    sb.Append(string.Format("{0}{1}",sb.Length>0 ? "," : string.Empty, i));
                }

                return sb.ToString();
            }
            set
            {
                DaysBeforeExpiration.Clear();

                int iConvertedValue = 0;
                // Pieces that fail to parse, such as the empty one in "7,,3", are dropped, and
                // repeats are kept once in first order; a null value throws at Split after the
                // list is already cleared.
                foreach (string s in value.Split(','))
                {
                    if (Int32.TryParse(s, out iConvertedValue))
                    {
                        if (!DaysBeforeExpiration.Contains(iConvertedValue))
                        {
                            DaysBeforeExpiration.Add(iConvertedValue);
                        }
                    }
                }
            }
        }
    }
}
