/*
 * Unit for maximum password age, stored as Days or Minutes.
 */
using System.Xml.Serialization;

namespace MitaNix.PeopleMinder.Configuration
{
    public enum PasswordAgeUnit
    {
        [XmlEnum("Days")]
        Day,
        [XmlEnum("Minutes")]
        Minute
    }    
}
