/*
 * Root of the configuration XML. It holds the log file name, logging level and logging mode as
 * attributes, followed by any number of Configuration elements, each read into a
 * ConfigurationItem.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using MitaNix.PeopleMinder.Helper;

namespace MitaNix.PeopleMinder.Configuration
{
	[Serializable]
	[XmlRoot("ConfigurationSet")]
	public class ConfigurationSet
	{
		private string _logFileName;
		private LoggingLevel _loggingLevel;
		private LoggingMode _loggingMode;
		/// <summary>
		/// Initialized so a new set, or one read from XML with no Configuration elements, exposes
		/// an empty list rather than null.
		/// </summary>
		private List<ConfigurationItem> _configurations = new List<ConfigurationItem>();
		
		[XmlAttribute("LogFileName")]
		public string LogFileName
		{
			get { return _logFileName; }
			set { _logFileName = value; }
		}

		[XmlAttribute("LoggingLevel")]
		public LoggingLevel LoggingLevel
		{
			get { return _loggingLevel; }
			set { _loggingLevel = value; }
		}

		[XmlAttribute("LoggingMode")]
		public LoggingMode LoggingMode
		{
			get { return _loggingMode; }
			set { _loggingMode = value; }
		}
		
		/// <summary>
		/// Each repeated Configuration element maps to one list entry, with no wrapping collection
		/// element around them.
		/// </summary>
		[XmlElement("Configuration", typeof(ConfigurationItem))]
		public List<ConfigurationItem> Configurations
			{
			get { return _configurations; }
			set { _configurations = value; }
		}
	}
}
