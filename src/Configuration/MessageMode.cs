/*
 * Chooses whether reminders are actually mailed or only logged.
 */
using System.Xml.Serialization;

namespace MitaNix.PeopleMinder.Configuration
{
    public enum MessageMode
    {
        [XmlEnum("Test")]
        Test,
        [XmlEnum("Send")]
        Send
    }    
}
