using System;

namespace MitaNix.PeopleMinder.Helper
{
	/// <summary>
	/// Naming contexts read from RootDSE. Missing values are empty strings.
	/// </summary>
	public class RootDseAttributes 
	{
		// rootdse property constants
		public const string LDAP_PROP_DEFAULT_NAMING_CONTEXT = "defaultnamingcontext";
		public const string LDAP_PROP_CONFIGURATION_NAMING_CONTEXT = "configurationnamingcontext";
		public const string LDAP_PROP_SCHEMA_NAMING_CONTEXT = "schemanamingcontext";
		public const string LDAP_PROP_ROOT_DOMAIN_NAMING_CONTEXT = "rootdomainnamingcontext";
		public const string LDAP_PROP_DNS_HOST_NAME = "dnshostname";
		
		// rootdse properties
		private string _defaultNamingContext;
		private string _configurationNamingContext;
		private string _schemaNamingContext;
		private string _rootDomainNamingContext;
		private string _dnsHostName;

		public string DefaultNamingContext
		{ get { return _defaultNamingContext; } }

		public string ConfigurationNamingContext
		{ get { return _configurationNamingContext; } }

		public string SchemaNamingContext
		{ get { return _schemaNamingContext; } }

		public string RootDomainNamingContext
		{ get { return _rootDomainNamingContext; } }

		public string DnsHostName
		{ get { return _dnsHostName; } }
	
		public string DomainRootBindPath
		{
			get
			{
				return String.Format("LDAP://{0}", _defaultNamingContext);
			}
		}

		public string ForestRootBindPath
		{
			get
			{
				return String.Format("GC://{0}", _rootDomainNamingContext);
			}
		}
		
		/// <summary>
		/// All-empty attributes, used when RootDSE cannot be read.
		/// </summary>
		public RootDseAttributes() : this(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty){}

		public RootDseAttributes(	string defaultNamingContext
			, string configurationNamingContext
			, string schemaNamingContext
			, string rootDomainNamingContext
			, string dnsHostName)
		{
			this._defaultNamingContext = defaultNamingContext;
			this._configurationNamingContext = configurationNamingContext;
			this._schemaNamingContext = schemaNamingContext;
			this._rootDomainNamingContext = rootDomainNamingContext;
			this._dnsHostName = dnsHostName;
		} // RootDseAttributes
	}
}
