/*
 * Console entry point that reads command-line switches and then runs password-expiry reminders,
 * sends test messages, writes a starter configuration file, shows the license registration form or
 * prints usage. A reminder run first checks the license and reads the XML configuration, which
 * also redirects logging. It then queries the directory once per configuration item and works out
 * each user's remaining password age from pwdLastSet against one start time. Users whose remaining
 * age matches a scheduled value are passed to ProcessMessage, which replaces tokens in the subject
 * and body and either mails the message over SMTP or only logs it, depending on the item's message
 * mode. LoggingHelper's file, level and mode are shared by every method, so messages written
 * before the configuration is read go to the default log file.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Xml;

using MitaNix.PeopleMinder.Helper;
using MitaNix.PeopleMinder.Configuration;

using DeployLX.Licensing.v5;

namespace MitaNix.PeopleMinder
{
    /// <summary>
    /// The main program class
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Actions Main can choose; None is set by any unrecognized argument and ends in the usage
        /// text.
        /// </summary>
        private enum CommandLineOptions
        {
            None,
            ProcessConfigurationFile,
            RegisterLicense,
            SendTestEmail,
            ShowUsage,
            WriteBlankConfig
        }

        /// <summary>
        /// These names are relative paths, so they resolve against the process's current directory.
        /// </summary>
        private const string defaultConfigFileName = "PeopleMinder.config";
        private const string defaultLogFileName = "PeopleMinder.log";
        /// <summary>
        /// Log file that ReadConfigurationFile switches to, in append mode, when the configuration
        /// can't be read.
        /// </summary>
        private const string fatalConfigErrorLogFileName = "PeopleMinder_FatalConfigurationError.log";
        
        /// <summary>
        /// The main program entry point
        /// </summary>
        /// <param name="args"></param>
        private static void Main(string[] args)
        {
            // No switch sets another path, so every mode that reads configuration uses the default
            // file name.
            string configFile = defaultConfigFileName;
            string testEmailAddress = string.Empty;
            // set the default log file name so we can write an initial log entry in case we can't read the configuration file
            LoggingHelper.LogFile = defaultLogFileName;

            //process the command line args to determine action
            CommandLineOptions option = CommandLineOptions.ProcessConfigurationFile;
            // Each argument overwrites option, so the last one decides: "/register foo" ends as
            // None and prints usage. With no arguments the loop body never runs and the reminder
            // run is chosen.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("/register", StringComparison.CurrentCultureIgnoreCase))
                {
                    option = CommandLineOptions.RegisterLicense;
                }
                else if (args[i].Equals("/writeblankconfig", StringComparison.CurrentCultureIgnoreCase))
                {
                    option = CommandLineOptions.WriteBlankConfig;
                }
                else if (args[i].Equals("/?", StringComparison.CurrentCultureIgnoreCase) ||
                        args[i].Equals("/h", StringComparison.CurrentCultureIgnoreCase) ||
                        args[i].Equals("/help", StringComparison.CurrentCultureIgnoreCase))
                {
                    option = CommandLineOptions.ShowUsage;
                }
                else if (args[i] == "/testemail" && i < (args.Length - 1))
                {
                    option = CommandLineOptions.SendTestEmail;
                    testEmailAddress = args[++i];
                }
                else
                {
                    option = CommandLineOptions.None;
                }
            }

            //perform the processing based upon the command line options
            switch (option)
            {
                // The license check comes first; if it finds no license it ends the process, so no
                // configuration is read and no mail goes out.
                case CommandLineOptions.ProcessConfigurationFile:
                    CheckLicense();
                    ProcessConfigurationFile(configFile);
                    break;
                // There is no separate check here because ShowLicenseRegistrationForm runs its own
                // check on the helper it shows.
                case CommandLineOptions.RegisterLicense:
                    ShowLicenseRegistrationForm();
                    break;                 
                case CommandLineOptions.SendTestEmail:
                    CheckLicense();
                    ProcessTestMessages(configFile, testEmailAddress);
                    break;
                case CommandLineOptions.ShowUsage:
                    ShowUsage();
                    break;
                // Runs without a license check or configuration read.
                case CommandLineOptions.WriteBlankConfig:
                    WriteBlankConfigurationFile();
                    break;
                default:
                    ShowUsage();
                    break;
            }
        }

        /// <summary>
        /// Show command line usage information for the administrator
        /// </summary>
        private static void ShowUsage()
        {
            Console.WriteLine();
            Console.WriteLine("PeopleMinder Command Line Options");
            Console.WriteLine();
            // The default file name comes from the constant so the text matches the file Main and
            // WriteBlankConfigurationFile actually use.
            Console.WriteLine(string.Format("NOTE: If you pass no command line options, the application will run using the default configuration file at {0}.",defaultConfigFileName));
            Console.WriteLine();
            Console.WriteLine("<command name> [options]");
            Console.WriteLine("/? OR /h OR /help : Shows the usage information for the utility");
            Console.WriteLine();
            Console.WriteLine("/register : Shows the license registration screen to allow you to register the application.");
            Console.WriteLine();
            Console.WriteLine(string.Format("/writeblankconfig : Writes a default configuration to a configuration file named {0}.",defaultConfigFileName));
            Console.WriteLine();
            Console.WriteLine("/testemail [email address] : Sends a test message to the email address you specify in the [email address] parameter value. This option skips all email reminder processing and only sends the email message so you can see how it will look to a user who receives the message.");
        }

        /// <summary>
        /// Writes a blank default configuration file
        /// </summary>
        private static void WriteBlankConfigurationFile()
        {
            // Builds one configuration item and serializes the whole set to the default file name,
            // as the console message below reports.
            ConfigurationSet configSet = new ConfigurationSet();
            configSet.LogFileName = defaultLogFileName;
            configSet.LoggingLevel = LoggingLevel.Info;
            configSet.LoggingMode = LoggingMode.Append;
            // The item starts in Test mode so a fresh file only logs who would be reminded, and
            // the schedule string goes through the ConfigurationSchedule setter, giving the list
            // 7,5,3,2,1. The body is built as a CDATA section, the XML node type that holds markup
            // without escaping, and its %Name% tokens use the same keys that
            // ProcessConfigurationFile puts in the attribute table.
            configSet.Configurations.Add(new ConfigurationItem() { MaximumPasswordAge = 90, PasswordAgeUnit = PasswordAgeUnit.Day, AdBindPath = string.Empty, AdUserName = string.Empty, AdPassword = string.Empty, AdSearchString = @"(&(objectcategory=person)(objectclass=user))", AdUserEmailAttribute = "mail", SmtpServer = "127.0.0.1", SmtpPort = 25, SmtpUseDefaultCredentials = false, SmtpUserDomain = string.Empty, SmtpUserName = string.Empty, SmtpUserPassword = string.Empty, SmtpUseSsl = false, Schedule = new ConfigurationSchedule() { DaysBeforeExpirationToSend = "7,5,3,2,1" }, Message = new ConfigurationMessage() { MessageMode = MessageMode.Test, Subject = "Your Windows account password will expire in %NumberOfDays% days", FromAddress = "sender@yourdomain.com", MessageBody = new XmlDocument().CreateCDataSection(@"
                <p>Your Windows account password will expire in %NumberOfDays% days. Please press 
                    Ctrl + Alt + Delete to change your Windows password before it expires.</p>
                <p>Please follow the rules below when you change your password.</p>
                <ul>
                    <li>You cannot reuse a password that you have set in your last 10 password resets</li>
                    <li>You cannot change your password again for at least one day after you change your password</li>
                    <li>Your password must have eight or more characters</li>
                    <li>Your password must use a combination of uppercase and lowercase letters as well 
                        as at least one number or one non-alphanumeric character such as #,&,!,$</li>
                </ul>
                <p><b>To avoid issues occurring as a result of a password expiration, please change your 
                    password before the expiration date. Contact the Help Desk if you have questions.</b></p>
                <p>The email address for you in the system is:  %Mail%;  the User-Principal-Name is: %UserPrincipalName%; the SAM Account Name is: %SAMAccountName%.</p>")
            } });
            // The path is relative, so the file lands in the current directory that the message
            // below prints.
            XmlHelper<ConfigurationSet>.SaveXmlData(defaultConfigFileName, configSet);                
            Console.WriteLine(string.Format("Created a blank configuration file with default configuration options at {0}\\{1}.", Directory.GetCurrentDirectory(), defaultConfigFileName));            
        }

        /// <summary>
        /// Read and return the configuration file specified
        /// </summary>
        /// <param name="configFileName">name of the configuration file to read</param>
        /// <returns>The configuration object</returns>
        private static ConfigurationSet ReadConfigurationFile(string configFileName)
        {
            // The start message goes to whatever log is active on entry, which is the default file
            // set in Main; the end message goes to the configured or fatal-error file chosen
            // below.
            LoggingHelper.WriteMessage("ReadConfigurationFile(string): start", LoggingLevel.Verbose);
            ConfigurationSet configuration = null;            
            // Null and empty names are handled differently: an empty name falls back to the
            // default file, while null is logged as a fatal error and yields null.
            if (configFileName != null)
            {
                if (configFileName.Length == 0)
                {
                    configFileName = defaultConfigFileName;
                }
                try
                {                    
                    // After a successful read, logging switches to the file, level and mode named
                    // in the configuration, so later messages in this run go there.
                    configuration = XmlHelper<ConfigurationSet>.GetXmlData(configFileName);
                    LoggingHelper.LogFile = configuration.LogFileName;
                    LoggingHelper.LoggingLevel = configuration.LoggingLevel;
                    LoggingHelper.LoggingMode = configuration.LoggingMode;
                }
                catch (Exception ex)
                {
                    // Any failure moves logging to the fatal-error file in append mode and leaves
                    // configuration null, which both callers check for.
                    LoggingHelper.LogFile = fatalConfigErrorLogFileName;
                    LoggingHelper.LoggingMode = LoggingMode.Append;
                    LoggingHelper.WriteMessage(string.Format("{0}--Fatal Configuration Error {1}", DateTime.Now.ToString(), ex.Message),LoggingLevel.Info);
                }
            }
            else
            {
                LoggingHelper.LogFile = fatalConfigErrorLogFileName;
                LoggingHelper.LoggingMode = LoggingMode.Append;
                LoggingHelper.WriteMessage(string.Format("{0}--Fatal Configuration Error: The configuration file name is not valid because it is null. Please use a valid configuration file name.", DateTime.Now.ToString()),LoggingLevel.Info);
            }
            LoggingHelper.WriteMessage("ReadConfigurationFile(string): end",LoggingLevel.Verbose);
            // Null tells the caller to stop; the fatal-error log holds the reason.
            return configuration;            
        }

        /// <summary>
        /// Process a configuration file
        /// </summary>
        private static void ProcessConfigurationFile(string configFile)
        {
            // Captured once so every user in every configuration item is measured against the same
            // instant, however long the run takes.
            DateTime dtProcessingStart = DateTime.Now;

            ConfigurationSet configuration = ReadConfigurationFile(configFile);

            if (configuration == null)
            {
                Console.WriteLine (string.Format("The application could not read the configuration. Please check the {0} file for more information about the cause of the issue.",fatalConfigErrorLogFileName));
                return;
            }

            // This and later messages go to the configured log file, because ReadConfigurationFile
            // has already switched LoggingHelper to it.
            LoggingHelper.WriteMessage(string.Format("{0}--Starting Reminder Email Processing", dtProcessingStart.ToString()), LoggingLevel.Info);

            // One try wraps the whole run, so an exception from any bind, search or result stops
            // all remaining items and users; it is logged with its full text.
            try
            {
                // loop through each configuration item to run the reminders we need in the config set                
                foreach (ConfigurationItem configurationItem in configuration.Configurations)
                {
                    LoggingHelper.WriteMessage(string.Format("ProcessConfigurationFile(string): start configuration item; maxPasswordAge={0}; passwordAgeUnit={1}; dtProcessingStart={2}",configurationItem.MaximumPasswordAge.ToString(),configurationItem.PasswordAgeUnit.ToString(),dtProcessingStart.ToLongTimeString()), LoggingLevel.Verbose);

                    // AdHelper builds the root entry and the searcher from the configuration item.
                    // The using blocks dispose them, and the result collection, before the next
                    // item starts.
                    using (DirectoryEntry rootDirectoryEntry = AdHelper.GetRootDirectoryEntry(configurationItem))
                    {
                        using (DirectorySearcher search = AdHelper.GetDirectorySearcher(rootDirectoryEntry, configurationItem, string.Empty))
                        {
                            LoggingHelper.WriteMessage("ProcessConfigurationFile(string): Got searcher", LoggingLevel.Verbose);

                            using SearchResultCollection results = search.FindAll();
                            foreach (SearchResult result in results)
                            {                                
                                // note that we have to handle all the data explicitly outside the foreach loop because under some circumstances, an exception is occurring on the internal GetDirectoryEntry call 
                                //	in the foreach loop with the DirectoryEntry property on the SearchResult class.  Recent .NET framework updates to correct DirectorySearcher issues appear to have introduced the issue.

                                Guid objectGuid = new Guid();
                                // objectGuid is only used in log lines. If the attribute is
                                // missing, or its bytes are not the 16 a Guid needs, the
                                // constructor's ArgumentException is swallowed and the empty Guid
                                // is logged instead.
                                if (result.Properties.Contains("objectguid") && result.Properties["objectguid"].Count > 0)
                                {
                                    try
                                    {
                                        objectGuid = new Guid((byte[])result.Properties["objectguid"][0]);
                                    }
                                    catch (ArgumentException)
                                    {
                                    }
                                }

                                // Records whether pwdLastSet came back and how many values it has,
                                // before the check below decides whether the user is considered at
                                // all.
                                LoggingHelper.WriteMessage(string.Format("Processing user {0}: pwdLastSet={1}contained; count={2}", objectGuid.ToString(), (result.Properties.Contains("pwdLastSet") ? string.Empty : "not "), (result.Properties.Contains("pwdLastSet") ? result.Properties["pwdLastSet"].Count.ToString() : "0")), LoggingLevel.Verbose);

                                // Users without pwdLastSet, or with a value of zero or less, get
                                // no reminder.
                                if (result.Properties.Contains("pwdLastSet") && result.Properties["pwdLastSet"].Count > 0)
                                {
                                    Int64 lPwdLastSet = Convert.ToInt64(result.Properties["pwdLastSet"][0]);
                                    LoggingHelper.WriteMessage(string.Format("pwdLastSet={0}", lPwdLastSet), LoggingLevel.Verbose);

                                    if (lPwdLastSet > 0)
                                    {
                                        // pwdLastSet is a Windows file time; FromFileTime turns it
                                        // into local time, the same clock as dtProcessingStart
                                        // from DateTime.Now.
                                        DateTime dtPwdLastSet = DateTime.FromFileTime(lPwdLastSet);
                                        Int32 iUnitsUntilUserPasswordExpires = 0;
                                        // The elapsed time is truncated toward zero before
                                        // subtracting. With days and MaximumPasswordAge 90, a
                                        // password set 83.6 days before the run gives 90 - 83 = 7,
                                        // and with minutes and a maximum of 60, one set 45.9
                                        // minutes ago gives 60 - 45 = 15. Expired passwords give
                                        // negative values.
                                        if (configurationItem.PasswordAgeUnit == PasswordAgeUnit.Minute)
                                        {
                                            iUnitsUntilUserPasswordExpires = configurationItem.MaximumPasswordAge - (Int32)(dtProcessingStart - dtPwdLastSet).TotalMinutes;
                                        }
                                        else
                                        {
                                            iUnitsUntilUserPasswordExpires = configurationItem.MaximumPasswordAge - (Int32)(dtProcessingStart - dtPwdLastSet).TotalDays;
                                        }

                                        LoggingHelper.WriteMessage(string.Format("dtPwdLastSet={0}; iUnitsUntilUserPasswordExpires={1}", string.Format("{0} {1}", dtPwdLastSet.ToShortDateString(), dtPwdLastSet.ToLongTimeString()), iUnitsUntilUserPasswordExpires), LoggingLevel.Verbose);

                                        // These three values only fill message tokens and log
                                        // lines; the recipient address is read separately from
                                        // AdUserEmailAttribute below.
                                        string userEmail = "";
                                        if (result.Properties.Contains("Mail") && result.Properties["Mail"].Count > 0)
                                        {
                                            userEmail = (string)result.Properties["Mail"][0];
                                            LoggingHelper.WriteMessage(string.Format("mail={0}", userEmail), LoggingLevel.Verbose);
                                        }
                                        
                                        string userPrincipalName = "";
                                        if (result.Properties.Contains("UserPrincipalName") && result.Properties["UserPrincipalName"].Count > 0)
                                        {
                                            userPrincipalName = (string)result.Properties["UserPrincipalName"][0];
                                            LoggingHelper.WriteMessage(string.Format("userPrincipalName={0}", userPrincipalName), LoggingLevel.Verbose);
                                        }

                                        string samAccountName = "";
                                        if (result.Properties.Contains("SAMAccountName") && result.Properties["SAMAccountName"].Count > 0)
                                        {
                                            samAccountName = (string)result.Properties["SAMAccountName"][0];
                                            LoggingHelper.WriteMessage(string.Format("SAMAccountName={0}", samAccountName), LoggingLevel.Verbose);
                                        }

                                        // Keys must match the names ProcessMessage reads and the
                                        // tokens in the message text. NumberOfDays holds the
                                        // remaining units, which are minutes when the unit is
                                        // Minute, and it is added as an int because ProcessMessage
                                        // unboxes it as Int32.
                                        Hashtable htUserAttributes = new Hashtable();
                                        htUserAttributes.Add("UserPrincipalName", userPrincipalName);
                                        htUserAttributes.Add("Mail", userEmail);
                                        htUserAttributes.Add("NumberOfDays", iUnitsUntilUserPasswordExpires);
                                        htUserAttributes.Add("SAMAccountName", samAccountName);

                                        // A reminder goes out only on an exact match with a
                                        // scheduled value, so a day on which the program does not
                                        // run gets no reminder. Negative schedule entries would
                                        // match passwords that have already expired. The schedule
                                        // setter drops duplicates, so a list filled from the XML
                                        // string yields at most one message per user per item.
                                        foreach (int iDay in configurationItem.Schedule.DaysBeforeExpiration)
                                        {
                                            if (iUnitsUntilUserPasswordExpires == iDay)
                                            {
                                                // This line is logged even when nothing is sent
                                                // because the user lacks the configured address
                                                // attribute.
                                                LoggingHelper.WriteMessage(string.Format("Email will be sent if option turned on and configured for user GUID of {0} (iDay={1})", objectGuid, iDay), LoggingLevel.Info);

                                                // The recipient comes from the attribute named in
                                                // the configuration, not from the Mail value in the
                                                // token table; users without that attribute are
                                                // skipped with no further log line.
                                                if (result.Properties.Contains(configurationItem.AdUserEmailAttribute) && result.Properties[configurationItem.AdUserEmailAttribute] != null && result.Properties[configurationItem.AdUserEmailAttribute].Count > 0)
                                                {
                                                    ProcessMessage(result.Properties[configurationItem.AdUserEmailAttribute][0].ToString(), htUserAttributes, configurationItem);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception mainException)
            {
                Console.WriteLine(string.Format("An application error occurred. Please check the {0} log file for more information about the error so you can correct it.", defaultLogFileName)); 
                LoggingHelper.WriteMessage(string.Format("{0}--Unhandled exception occurred: {1}", DateTime.Now.ToString(), mainException.ToString()), LoggingLevel.Info);
            }

            // Written whether or not the run failed, because the catch above does not return.
            LoggingHelper.WriteMessage(string.Format("{0}--Ending Reminder Email Processing", DateTime.Now), LoggingLevel.Info);
        }

        /// <summary>
        /// Process a test message
        /// </summary>
        /// <param name="configFile">the configuration file to read</param>
        /// <param name="destinationAddress"></param>
        private static void ProcessTestMessages(string configFile, string destinationAddress)
        {
            ConfigurationSet configuration = ReadConfigurationFile(configFile);

            if (configuration == null)
            {
                Console.WriteLine(string.Format("The application could not read the configuration. Please check the {0} file for more information about the cause of the issue.", fatalConfigErrorLogFileName));
                return;
            }

            // loop through each configuration item to run the reminders we need in the config set    
            Hashtable htUserAttributes = new Hashtable();
            htUserAttributes.Add("UserPrincipalName", "the user principal name");
            htUserAttributes.Add("Mail", "mail@mailproperty.com");
            htUserAttributes.Add("NumberOfDays", 7);
            htUserAttributes.Add("SAMAccountName", "the SAM account name");
            foreach (ConfigurationItem configurationItem in configuration.Configurations)
            {
                // The mode is forced to Send on the in-memory item so the message is mailed even
                // when the file says Test; the file is not rewritten here. One message per
                // configuration item goes to the same address, each using that item's SMTP
                // settings and text.
                configurationItem.Message.MessageMode = MessageMode.Send;
                ProcessMessage(destinationAddress, htUserAttributes, configurationItem, true);
            }
        }

        /// <summary>
        /// Process an individual message for a user, sending it based upon the configuration item passed in
        /// </summary>
        /// <param name="destinationEmail">the email address to send the message to</param>
        /// <param name="htUserAttributes">a hashtable containing user attributes for the user that are retrieved 
        /// from the Active Directory search; the attributes are used as variables to replace them in the outgoing 
        /// message; the names of the variables are attribute names (such as Mail); the Mail value will be the 
        /// user object email address, which is likely to be the / same as the destinationAddress, though it is not
        /// guaranteed to be the same</param>
        /// <param name="configurationItem">The ConfigurationItem object used to control message processing</param>
        private static void ProcessMessage(string destinationEmail, Hashtable htUserAttributes, ConfigurationItem configurationItem)
        {
            // Normal reminders pass isTest as false, so the subject gets no "Test " prefix.
            ProcessMessage(destinationEmail, htUserAttributes, configurationItem, false);
        }

        /// <summary>
        /// Process an individual message for a user, sending it based upon the configuration item passed in
        /// </summary>
        /// <param name="destinationEmail">the email address to send the message to</param>
        /// <param name="htUserAttributes">a hashtable containing user attributes for the user that are retrieved 
        /// from the Active Directory search; the attributes are used as variables to replace them in the outgoing 
        /// message; the names of the variables are attribute names (such as Mail); the Mail value will be the 
        /// user object email address, which is likely to be the / same as the destinationAddress, though it is not
        /// guaranteed to be the same</param>
        /// <param name="configurationItem">The ConfigurationItem object used to control message processing</param>
        /// <param name="isTest">whether the message is a test or not</param>
        private static void ProcessMessage(string destinationEmail, Hashtable htUserAttributes, ConfigurationItem configurationItem, bool isTest)
        {            
            // These defaults are used when the table lacks a key, and -1 only ever shows up in the
            // log. NumberOfDays must be a boxed Int32 and the other values strings, or the casts
            // below throw.
            Int32 daysToExpiration = -1;
            string email = "";
            string samAccountName = "";
            string upn = "";

            if (htUserAttributes.ContainsKey("Mail"))
            {
                email = (string)htUserAttributes["Mail"];
            }

            if (htUserAttributes.ContainsKey("UserPrincipalName"))
            {
                upn = (string)htUserAttributes["UserPrincipalName"];
            }

            if (htUserAttributes.ContainsKey("NumberOfDays"))
            {
                daysToExpiration = (Int32)htUserAttributes["NumberOfDays"];
            }

            if (htUserAttributes.ContainsKey("SAMAccountName"))
            {
                samAccountName = (string)htUserAttributes["SAMAccountName"];
            }

            // Send mails the message, Test only logs what would be sent, and any other mode value
            // does nothing.
            if (configurationItem.Message.MessageMode == MessageMode.Send)
            {
                // Failures in building or sending, such as a malformed address or an SMTP error,
                // are logged and swallowed, so the reminder run goes on with the next user.
                try
                {
                    LoggingHelper.WriteMessage(string.Format("{0} - {1} password expires in {2} {3}(s).  mail={4}; userPrincipalName={5}; SAMAccountName={6}.", DateTime.Now.ToString(), destinationEmail, daysToExpiration, configurationItem.PasswordAgeUnit, email, upn, samAccountName), LoggingLevel.Info);

                    using MailMessage message = new MailMessage();
                    // MailAddress throws FormatException on a malformed recipient or sender, which
                    // the catch below logs.
                    message.To.Add(new MailAddress(destinationEmail));
                    message.From = new MailAddress(configurationItem.Message.FromAddress);
                    // Tokens in the subject are replaced from the attribute table, and the test
                    // path puts "Test " in front.
                    message.Subject = string.Format("{0}{1}", isTest ? "Test " : String.Empty, TokenizationHelper.deTokenizeMessageParameter(configurationItem.Message.Subject, htUserAttributes));
                    // MessageBody is read through Value, the text of the CDATA node, and the body
                    // is sent as HTML.
                    message.Body = TokenizationHelper.deTokenizeMessageParameter(configurationItem.Message.MessageBody.Value, htUserAttributes);
                    message.IsBodyHtml = true;

                    #region process smtp properties
                    // A configured port of zero or below falls back to 25.
                    int iConfigurationSmtpPort = 25;
                    if (configurationItem.SmtpPort > 0)
                        iConfigurationSmtpPort = configurationItem.SmtpPort;

                    using SmtpClient client = new SmtpClient(configurationItem.SmtpServer, iConfigurationSmtpPort);

                    // Explicit credentials are used only when both user name and password are
                    // non-empty, with the domain added if one is set. Otherwise
                    // SmtpUseDefaultCredentials decides whether the process account's credentials
                    // are used.
                    if (configurationItem.SmtpUserName != null && configurationItem.SmtpUserName.Length > 0 && configurationItem.SmtpUserPassword != null && configurationItem.SmtpUserPassword.Length > 0)
                    {
                        if (configurationItem.SmtpUserDomain != null && configurationItem.SmtpUserDomain.Length > 0)
                        {
                            client.Credentials = new NetworkCredential(configurationItem.SmtpUserName, configurationItem.SmtpUserPassword, configurationItem.SmtpUserDomain);
                        }
                        else
                        {
                            client.Credentials = new NetworkCredential(configurationItem.SmtpUserName, configurationItem.SmtpUserPassword);
                        }
                    }
                    else
                    {
                        client.UseDefaultCredentials = configurationItem.SmtpUseDefaultCredentials;
                    }

                    client.EnableSsl = configurationItem.SmtpUseSsl;
                    #endregion

                    // The using declarations dispose the client and the message when the try block
                    // ends, whether Send returns or throws.
                    client.Send(message);
                }
                catch (Exception se)
                {
                    LoggingHelper.WriteMessage(string.Format("Error sending to {0}.  {1}\n{2}", destinationEmail, se.Message, se.StackTrace), LoggingLevel.Info);
                }
            }
            else if (configurationItem.Message.MessageMode == MessageMode.Test)
            {
                // This is the same log line as the send path, so a Test run shows each user and
                // address that would be mailed.
                LoggingHelper.WriteMessage(string.Format("{0} - {1} password expires in {2} {3}(s).  mail={4}; userPrincipalName={5}; SAMAccountName={6}.", DateTime.Now, destinationEmail, daysToExpiration, configurationItem.PasswordAgeUnit, email, upn, samAccountName), LoggingLevel.Info);
            }
        }

        /// <summary>
        /// Shows the license key registration WinForm to the user
        /// </summary>
        private static void ShowLicenseRegistrationForm()
        {
            // The license is checked on this same helper first. If none is found, CheckLicense
            // ends the process, so the form is shown only when Required succeeds.
            LicenseHelper licenseHelper = new LicenseHelper();
            CheckLicense(licenseHelper);
            licenseHelper.ReShowRegistrationForm();
        }

        /// <summary>        
        /// Check whether a valid license key is registered for the current license helper state, and allow the user to register a valid license key if none is found
        /// </summary>
        private static void CheckLicense()
        {
            CheckLicense(new LicenseHelper());
        }

        /// <summary>        
        /// Check whether a valid license key is registered for the specified license helper, and allow the user to register a valid license key if none is found
        /// </summary>
        private static void CheckLicense(LicenseHelper license)
        {
            // Only NoLicenseException is handled here; any other exception propagates to the
            // caller.
            try
            {
                license.Required();
            }
            catch (NoLicenseException ex)
            {
                Console.WriteLine(string.Format("You do not have a valid license available to run the application. Please register a valid license and you may review the license search details below for more information about the license error. You may also contact Northwind Labs support at {0} for assistance obtaining a valid license.",LicenseHelper.SupportContact));
                Console.WriteLine();
                Console.WriteLine(string.Format("Gory License Error Details: {0}",ex.Message));
                Console.WriteLine(ex.StackTrace);
                // Ends the whole process with exit code 0, so nothing after the check in Main
                // runs.
                Environment.Exit (0);
            }
        }
    }
}
