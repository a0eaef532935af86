/*
 * Holds one configuration entry for XML serialization. It covers a password-age limit and its
 * unit, Active Directory bind, credential and search settings, and SMTP connection and credential
 * settings, plus a nested schedule and message. Scalar settings become attributes of the entry's
 * element, while Schedule and Message become child elements. ConfigurationMessage keeps its body
 * as a plain string and converts it to and from a CDATA section only when the serializer reads or
 * writes the property.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace MitaNix.PeopleMinder.Configuration
{
	[Serializable]
	public class ConfigurationItem
	{
		private int			_maximumPasswordAge;
		private PasswordAgeUnit _passwordAgeUnit;
		private string		_adBindPath;
		private string		_adUserName;
		/// <summary>
		/// Kept and written to XML as given; AdHelper uses it only when non-empty, and then takes
		/// it together with AdUserName.
		/// </summary>
		private string		_adPassword;
		private string		_adSearchString;
		private string		_adUserEmailAttribute;
		private string		_smtpServer;
		private int			_smtpPort;
		private bool		_smtpUseSsl;
		private bool		_smtpUseDefaultCredentials;
		private string		_smtpUserDomain;
		private string		_smtpUserName;
		private string		_smtpUserPassword;
		private ConfigurationSchedule _schedule;
		private ConfigurationMessage _message;
		
		[XmlAttribute("MaximumPasswordAge")]
		public int MaximumPasswordAge
		{
			get { return _maximumPasswordAge; }
			set { _maximumPasswordAge = value; }
		}

		[XmlAttribute("PasswordAgeUnit")]
		public PasswordAgeUnit PasswordAgeUnit
		{
			get { return _passwordAgeUnit; }
			set { _passwordAgeUnit = value; }
		}
		
		[XmlAttribute("ActiveDirectoryBindPath")]
		public string AdBindPath
		{
			get { return _adBindPath; }
			set { _adBindPath = value; }
		}

		[XmlAttribute("ActiveDirectoryUserName")]
		public string AdUserName
		{
			get { return _adUserName; }
			set { _adUserName = value; }
		}

		[XmlAttribute("ActiveDirectoryPassword")]
		public string AdPassword
		{
			get { return _adPassword; }
			set { _adPassword = value; }
		}

		[XmlAttribute("ActiveDirectorySearchString")]
		public string AdSearchString
		{
			get { return _adSearchString; }
			set { _adSearchString = value; }
		}

		[XmlAttribute("ActiveDirectoryUserEmailAttribute")]
		public string AdUserEmailAttribute
		{
			get { return _adUserEmailAttribute; }
			set { _adUserEmailAttribute = value; }
		}

		[XmlAttribute("SmtpServer")]
		public string SmtpServer
		{
			get { return _smtpServer; }
			set { _smtpServer = value; }
		}

		[XmlAttribute("SmtpPort")]
		public int SmtpPort
		{
			get { return _smtpPort; }
			set { _smtpPort = value; }
		}

		[XmlAttribute("SmtpUseSsl")]
		public bool SmtpUseSsl
		{
			get { return _smtpUseSsl; }
			set { _smtpUseSsl = value; }
		}

		[XmlAttribute("SmtpUseDefaultCredentials")]
		public bool SmtpUseDefaultCredentials
		{
			get { return _smtpUseDefaultCredentials; }
			set { _smtpUseDefaultCredentials = value; }
		}

		[XmlAttribute("SmtpUserDomain")]
		public string SmtpUserDomain
		{
			get { return _smtpUserDomain; }
			set { _smtpUserDomain = value; }
		}

		[XmlAttribute("SmtpUserName")]
		public string SmtpUserName
		{
			get { return _smtpUserName; }
			set { _smtpUserName = value; }
		}

		[XmlAttribute("SmtpUserPassword")]
		public string SmtpUserPassword
		{
			get { return _smtpUserPassword; }
			set { _smtpUserPassword = value; }
		}
		
		[XmlElement("Schedule", typeof(ConfigurationSchedule))]
		public ConfigurationSchedule Schedule
		{
			get { return _schedule; }
			set { _schedule = value; }
		}

		[XmlElement("Message", typeof(ConfigurationMessage))]
		public ConfigurationMessage Message
		{
			get { return _message; }
			set { _message = value; }
		}
	}

	/// <summary>
	/// Message settings nested under an entry; MessageMode is an attribute, while subject, sender
	/// and body are child elements.
	/// </summary>
	public class ConfigurationMessage
	{
		private MessageMode _messageMode;
		private string _subject;
		private string _fromAddress;
		private string _message;

		[XmlAttribute("MessageMode")]
		public MessageMode MessageMode
		{
			get { return _messageMode; }
			set { _messageMode = value; }
		}
		
		[XmlElement("Subject")]
		public string Subject
		{
			get { return _subject; }
			set { _subject = value; }
		}

		[XmlElement("FromAddress")]
		public string FromAddress
		{
			get { return _fromAddress; }
			set { _fromAddress = value; }
		}

		/// <summary>
		/// Typing the property as XmlCDataSection makes the serializer write the body inside a
		/// CDATA block, so markup in the message text is kept without escaping.
		/// </summary>
		[XmlElement("MessageBody", typeof(XmlCDataSection))]
		public XmlCDataSection MessageBody
		{
			get
			{
				// CDATA nodes can only be created through an XmlDocument, so a throwaway document
				// builds a new node on every read of the property.
				XmlDocument doc = new XmlDocument();
				return doc.CreateCDataSection(_message);
			}
			// Only the section's text is stored; a null section would throw a
			// NullReferenceException here.
			set { _message = value.Value; }
		}
	}
}
