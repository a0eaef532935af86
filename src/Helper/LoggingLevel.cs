/*
 * Log detail levels, stored by name; Info is 1, Verbose 2.
 */
using System.Xml.Serialization;

namespace MitaNix.PeopleMinder.Helper
{
    public enum LoggingLevel
    {
        [XmlEnum("Info")]
        Info = 1,
        [XmlEnum("Verbose")]
        Verbose = 2
    }
}
