/*
 * Replaces %Token% placeholders in message text with values from a user attribute table.
 * NumberOfDays is read as an int, and Mail, UserPrincipalName and SAMAccountName as strings. Text
 * is copied character by character, and a '%' that opens a known token whose key is present is
 * replaced by the value.
 */
using System;
using System.IO;
using System.Collections;

namespace MitaNix.PeopleMinder.Helper
{
	public class TokenizationHelper
	{
		 /** 
		 * mail - smtp mail address
		 * userPrincipalName - Internet-standard "user@domainname" name of the user
		 * samaccountname - Microsoft Windows 2000 user logon name
		 */

		public const string USERATTR_DAYS_PW_EXPIRE = "NumberOfDays";
		public const string USERATTR_MAIL = "Mail";
		public const string USERATTR_PRINCIPAL_NAME = "UserPrincipalName";
		public const string USERATTR_SAM_ACCT_NAME = "SAMAccountName";
		/// <summary>
		/// Token names match case-sensitively. For example, "in %NumberOfDays% days" with
		/// NumberOfDays 5 gives "in 5 days", while "5% or %Mail%" keeps "5% or " and replaces only
		/// the Mail token. A null parameter throws; a null table throws only when a known token
		/// appears.
		/// </summary>
		public static string deTokenizeMessageParameter(string parameter, Hashtable htUserAttributes)
		{
			StringWriter outString = new StringWriter();
			for(int i=0;i<parameter.Length;i++)
			{
				if(parameter[i]== '%')
				{
					int j;
					if((j=parameter.IndexOf('%', i+1))>i)
					{
						string token = parameter.Substring(i+1, j-i-1);
						switch (token)
						{
							case USERATTR_DAYS_PW_EXPIRE:
								if(htUserAttributes.ContainsKey(USERATTR_DAYS_PW_EXPIRE))
								{
									// The stored value must be a boxed int, or the cast throws
									// InvalidCastException.
									int iDays = (int) htUserAttributes[USERATTR_DAYS_PW_EXPIRE];
									outString.Write(iDays);
									// Moving i to the closing '%' lets the loop increment skip the
									// whole token.
									i = j;
								}
								break;
							case USERATTR_MAIL:
								if(htUserAttributes.ContainsKey(USERATTR_MAIL))
								{
									string sMail = (string) htUserAttributes[USERATTR_MAIL];
									outString.Write(sMail);
									i = j;
								}
								break;
							case USERATTR_PRINCIPAL_NAME:
								if(htUserAttributes.ContainsKey(USERATTR_PRINCIPAL_NAME))
								{
									string strUPN = (string) htUserAttributes[USERATTR_PRINCIPAL_NAME];
									outString.Write(strUPN);
									i = j;
								}
								break;
							case USERATTR_SAM_ACCT_NAME:
								if(htUserAttributes.ContainsKey(USERATTR_SAM_ACCT_NAME))
								{
									string sSANA = (string) htUserAttributes[USERATTR_SAM_ACCT_NAME];
									outString.Write(sSANA);
									i = j;
								}
								break;
							default:
								outString.Write(parameter[i]);
								// Scanning resumes just after this '%', so the unknown text is
								// copied and its closing '%' can itself open a token.
								continue;
						} //switch(token)
						// A known token without its key: the '%' is written here.
						if(i<j)
							outString.Write(parameter[i]);
					} //if token found
					else
					{
						// A '%' with no later '%' is copied as literal text.
						outString.Write(parameter[i]);
						continue;
					}
				} //if first char ot token is %
				else
				{
					outString.Write(parameter[i]);
					continue;
				}
			} //for parameter

			return outString.ToString();
		} //deTokenizeMessageParameter
	}
}
