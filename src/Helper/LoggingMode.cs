/*
 * Whether the log file is overwritten or appended, stored by name.
 */
using System.Xml.Serialization;

namespace MitaNix.PeopleMinder.Helper
{
    public enum LoggingMode
    {
        [XmlEnum("Overwrite")]
        Overwrite = 1,
        [XmlEnum("Append")]
        Append = 2
    }    
}
