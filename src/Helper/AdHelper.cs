/*
 * Builds Active Directory access objects from a ConfigurationItem: directory entries bound to an
 * explicit, configured or forest-root path, searchers whose filter combines the configuration's
 * and the caller's, and hex strings for GUID binds and binary filters. GetDirectoryEntry does the
 * binding; GetRootDirectoryEntry and FindDirectoryEntry call it with an empty path or a GUID path.
 * GetRootDseAttributes reads RootDSE and stores its first result in a static field.
 * GetDirectoryEntry consults that field only when no path is given or configured, so the forest
 * fallback exists only after GetRootDseAttributes has run once.
 */
using System.Text;
using System.DirectoryServices;
using MitaNix.PeopleMinder.Configuration;

namespace MitaNix.PeopleMinder.Helper
{
	public class AdHelper
	{
		/// <summary>
		/// Null until the first GetRootDseAttributes call and never replaced after it; while null,
		/// GetDirectoryEntry has no forest fallback.
		/// </summary>
		private static RootDseAttributes _rootDseAttributes;

		/// <summary>
		/// Passes a size limit of 0, which DirectorySearcher treats as no client-side limit.
		/// </summary>
		internal static DirectorySearcher GetDirectorySearcher(DirectoryEntry directoryEntry, ConfigurationItem configuration, string filter) 
		{
			return GetDirectorySearcher(directoryEntry, configuration, filter, 0);
		}
		internal static DirectorySearcher GetDirectorySearcher(DirectoryEntry directoryEntry, ConfigurationItem configuration, string filter, int iSizeLimit) 
		{
			LoggingHelper.WriteMessage("GetDirectorySearcher(DirectoryEntry): start", LoggingLevel.Verbose);
			// For example, AdSearchString "objectClass=user" with filter "mail=*" gives
			// "(&(objectClass=user)(mail=*))". Each part is wrapped in its own parentheses, so
			// both must be given without outer ones. A configuration string alone or a filter
			// alone is used as is, and with neither the filter stays empty. configuration is
			// dereferenced directly, so null throws.
			string filterString = string.Empty;

			// was a configuration sent
			if (configuration.AdSearchString != null && configuration.AdSearchString.Length > 0) 
			{
				// was a filter sent
				if (filter != null && filter.Length > 0) 
				{
					LoggingHelper.WriteMessage(string.Format("Wad.Elbert.Bus.Repositories.AdHelper.GetDirectorySearcher(DirectoryEntry, configuration, string): Concatenating filters {0} and {1}", configuration.AdSearchString, filter), LoggingLevel.Verbose);

					// concatenate theconfiguration and filter since both were sent
					filterString = string.Format("(&({0})({1}))", configuration.AdSearchString, filter);
				} 
				else 
				{
					LoggingHelper.WriteMessage(string.Format("Wad.Elbert.Bus.Repositories.AdHelper.GetDirectorySearcher(DirectoryEntry, configuration, string): Using configuration filter {0}", configuration.AdSearchString), LoggingLevel.Verbose);

					// only the configuration was sent set the filter
					filterString = configuration.AdSearchString;
				}
			}
				// just use the filter that was passed
			else if (filter != null && filter.Length > 0 && filterString.Length == 0) 
			{
				LoggingHelper.WriteMessage(string.Format("Wad.Elbert.Bus.Repositories.AdHelper.GetDirectorySearcher(DirectoryEntry, configuration, string): Using passed filter {0}", filter), LoggingLevel.Verbose);

				// the configuration filter was empty use the passed filter
				filterString = filter;
			}

			LoggingHelper.WriteMessage(string.Format("Wad.Elbert.Bus.Repositories.AdHelper.GetDirectorySearcher(DirectoryEntry, configuration, string): Final filter {0}", filterString), LoggingLevel.Verbose);

			// build a new searcher
			DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry, filterString);
			// Setting PageSize turns on paged searching, so result sets larger than the server's
			// per-request limit still come back, 1000 entries per page.
			directorySearcher.SizeLimit = iSizeLimit;
			directorySearcher.PageSize = 1000;
			
			LoggingHelper.WriteMessage("GetDirectorySearcher(DirectoryEntry): end", LoggingLevel.Verbose);
			return directorySearcher;
		}

		/// <summary>
		/// Binds to RootDSE with the process's own credentials and reads five attributes, using an
		/// empty string for any that is missing. Every call returns a new object, but only the
		/// first one is kept in the static cache.
		/// </summary>
		internal static RootDseAttributes GetRootDseAttributes() 
		{
			LoggingHelper.WriteMessage("GetRootDseAttributes(): start", LoggingLevel.Verbose);
			
			using DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
			RootDseAttributes rootDseAttributes;

			// check for a valid directory entry
			if (rootDse != null) 
			{
				// defaultnamingcontext
				string defaultNamingContext = rootDse.Properties.Contains(RootDseAttributes.LDAP_PROP_DEFAULT_NAMING_CONTEXT)
					? (string) rootDse.Properties[RootDseAttributes.LDAP_PROP_DEFAULT_NAMING_CONTEXT].Value
					: string.Empty;

				// configurationnamingcontext
				string configurationNamingContext = rootDse.Properties.Contains(RootDseAttributes.LDAP_PROP_CONFIGURATION_NAMING_CONTEXT)
					? (string) rootDse.Properties[RootDseAttributes.LDAP_PROP_CONFIGURATION_NAMING_CONTEXT].Value
					: string.Empty;

				// schemanamingcontext
				string schemaNamingContext = rootDse.Properties.Contains(RootDseAttributes.LDAP_PROP_SCHEMA_NAMING_CONTEXT)
					? (string) rootDse.Properties[RootDseAttributes.LDAP_PROP_SCHEMA_NAMING_CONTEXT].Value
					: string.Empty;

				// rootdomainnamingcontext
				string rootDomainNamingContext = rootDse.Properties.Contains(RootDseAttributes.LDAP_PROP_ROOT_DOMAIN_NAMING_CONTEXT)
					? (string) rootDse.Properties[RootDseAttributes.LDAP_PROP_ROOT_DOMAIN_NAMING_CONTEXT].Value
					: string.Empty;

				// dnshostname
				string dnsHostName = rootDse.Properties.Contains(RootDseAttributes.LDAP_PROP_DNS_HOST_NAME)
					? (string) rootDse.Properties[RootDseAttributes.LDAP_PROP_DNS_HOST_NAME].Value
					: string.Empty;
				
				// Argument order must match the constructor: default, configuration, schema, root
				// domain, then DNS host name.
				rootDseAttributes = new RootDseAttributes(defaultNamingContext
					, configurationNamingContext
					, schemaNamingContext
					, rootDomainNamingContext
					, dnsHostName);
			}
			else 
			{
				rootDseAttributes = new RootDseAttributes();
			}

			// cache the attributes for future use
			if (_rootDseAttributes == null) 
			{
				// Later calls return fresh values but leave this first cached result unchanged.
				_rootDseAttributes = rootDseAttributes;
			}
			
			LoggingHelper.WriteMessage("GetRootDseAttributes(): end", LoggingLevel.Verbose);
			return rootDseAttributes;
		}

		/// <summary>
		/// The empty path makes GetDirectoryEntry fall back to the configured AdBindPath, then the
		/// cached forest path, then a default entry.
		/// </summary>
		internal static DirectoryEntry GetRootDirectoryEntry(ConfigurationItem configuration) 
		{
			LoggingHelper.WriteMessage("GetRootDirectoryEntry(ConfigurationItem): start", LoggingLevel.Verbose);
			LoggingHelper.WriteMessage("GetRootDirectoryEntry(ConfigurationItem): end", LoggingLevel.Verbose);
			return GetDirectoryEntry(string.Empty, configuration);
		}

		/// <summary>
		/// Resolves the path in this order: the explicit bindPath, configuration.AdBindPath, the
		/// cached forest root path, and finally a parameterless entry. Credentials are read only
		/// when AdPassword is non-empty and are used only when AdUserName is also non-empty;
		/// otherwise the current security context binds. configuration may be null.
		/// </summary>
		internal static DirectoryEntry GetDirectoryEntry(string bindPath, ConfigurationItem configuration) 
		{
			LoggingHelper.WriteMessage("GetDirectoryEntry(string, ConfigurationItem): start", LoggingLevel.Verbose);
			string adUserName = string.Empty;
			string adPassword = string.Empty;

			// just to make sure we don't get a null passed
			if (bindPath == null) 
			{
				// Normalizing to empty lets the later Length checks run without null tests.
				bindPath = string.Empty;
			}

			// check to see if there was a configuration object
			// and if not use the current default naming context
			if (configuration != null) 
			{
				// configuration wasn't null so use it to get the bindpath
				if (bindPath == string.Empty) 
				{
					// if the name wasn't supplied set it to the configured bindPath
					bindPath = configuration.AdBindPath ?? string.Empty;
				}

				// was the user a value
				if (configuration.AdPassword != null && configuration.AdPassword.Length > 0) 
				{
					// A user name without a password is ignored, so both must be configured for an
					// explicit-credential bind.
					adPassword	= configuration.AdPassword;
					adUserName	= configuration.AdUserName ?? string.Empty;
				}
			}

			// use the other binds and then the forest binds
			if (bindPath.Length == 0) 
			{
				LoggingHelper.WriteMessage("Wad.Elbert.Bus.Repositories.AdHelperGetRootDirectoryEntry(ConfigurationItem): Empty bindPath in configuration. Looking for forest path.", LoggingLevel.Verbose);

				if (_rootDseAttributes != null) 
				{
					LoggingHelper.WriteMessage("Wad.Elbert.Bus.Repositories.AdHelperGetRootDirectoryEntry(ConfigurationItem): Using forest bindPath.", LoggingLevel.Verbose);
					bindPath = _rootDseAttributes.ForestRootBindPath;
				}
			}

			// declare a new DirectoryEntry
			DirectoryEntry directoryEntry;

			// create a new DirectoryEntry
			if (bindPath.Length > 0) 
			{
					LoggingHelper.WriteMessage("Wad.Elbert.Bus.Repositories.AdHelperGetRootDirectoryEntry(ConfigurationItem): bindPath=" + bindPath, LoggingLevel.Verbose);

				if ((adUserName.Length > 0) && (adPassword.Length > 0))
				{
					LoggingHelper.WriteMessage("Wad.Elbert.Bus.Repositories.AdHelperGetRootDirectoryEntry(ConfigurationItem): Binding as user=" + adUserName, LoggingLevel.Verbose);
					// Secure, Signing and Sealing request an authenticated bind with integrity
					// checking and encryption on the connection.
					directoryEntry = new DirectoryEntry(bindPath, adUserName, adPassword, (AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing));
				}
				else
				{
					LoggingHelper.WriteMessage("Wad.Elbert.Bus.Repositories.AdHelperGetRootDirectoryEntry(ConfigurationItem): Binding as null user", LoggingLevel.Verbose);
					// Null user and password make the bind use the running process's credentials,
					// with the same security flags.
					directoryEntry = new DirectoryEntry(bindPath, null, null, (AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing));
				}
			}
			else 
			{
				LoggingHelper.WriteMessage("Wad.Elbert.Bus.Repositories.AdHelperGetRootDirectoryEntry(ConfigurationItem): Binding a default DirectoryEntry", LoggingLevel.Verbose);
				// The parameterless entry binds to the root of the current process's domain.
				directoryEntry = new DirectoryEntry();
			}
			
			LoggingHelper.WriteMessage("GetDirectoryEntry(string, ConfigurationItem): end", LoggingLevel.Verbose);
			return directoryEntry;
		}
		
		/// <summary>
		/// Escapes each byte as a backslash plus two uppercase hex digits, the form LDAP filters
		/// use for binary values. For example, bytes {0x0A, 0xFF} give "\0A\FF". An empty array
		/// gives an empty string.
		/// </summary>
		internal static string BuildFilterOctetString(byte[] bytes) 
		{
			LoggingHelper.WriteMessage("BuildFilterOctetString(byte[]): start", LoggingLevel.Verbose);
			StringBuilder filter = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++) 
			{
				filter.AppendFormat(@"\{0}", bytes[i].ToString("X2"));
			}
			LoggingHelper.WriteMessage("BuildFilterOctetString(byte[]): end", LoggingLevel.Verbose);
			return filter.ToString();
		}

		/// <summary>
		/// Same hex digits without backslashes; for example, {0x0A, 0xFF} gives "0AFF", the form
		/// placed inside a &lt;GUID=...&gt; bind path.
		/// </summary>
		internal static string BuildBindOctetString(byte[] bytes) 
		{
			LoggingHelper.WriteMessage("BuildBindOctetString(byte[]): start", LoggingLevel.Verbose);
			StringBuilder filter = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++) 
			{
				filter.AppendFormat("{0}", bytes[i].ToString("X2"));
			}
			LoggingHelper.WriteMessage("BuildBindOctetString(byte[]): end", LoggingLevel.Verbose);
			return filter.ToString();
		}

		#region PUBLIC METHODS

		public static DirectoryEntry FindDirectoryEntry(System.Guid guid, ConfigurationItem configuration) 
		{
			LoggingHelper.WriteMessage("FindDirectoryEntry(Guid, ConfigurationItem): start", LoggingLevel.Verbose);
			
			// The GUID's bytes, in the order ToByteArray returns them, form the <GUID=...> path.
			// Credentials and security flags then apply exactly as they do for any explicit path.
			byte[] guidBytes = guid.ToByteArray();
			return GetDirectoryEntry(string.Format("LDAP://<GUID={0}>", BuildBindOctetString(guidBytes)), configuration);
		}
		#endregion PUBLIC METHODS
	}
}
