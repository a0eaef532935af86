/*
 * Drives PeopleMinder's reminder run and test-message job against the directory and SMTP server
 * from DirectoryFixture, which all tests in the class share. Each test writes its own settings
 * file and log under a new name, calls a private static method of Program by reflection, then
 * checks the mail the SMTP server received and the lines written to the log. Because the SMTP
 * server is shared, the constructor clears its received mail before each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using MimeKit;
using MitaNix.PeopleMinder.Configuration;
using MitaNix.PeopleMinder.Helper;
using Xunit;

namespace MitaNix.PeopleMinder.Tests
{
    /// <summary>
    /// The reminder run and the test message begin behind the licence check, so these call
    /// Program's private methods by reflection against slapd and a loopback SMTP server.
    /// </summary>
    public class ReminderTests : IClassFixture<DirectoryFixture>
    {
        private readonly DirectoryFixture fixture;
        private readonly string configFile;
        private readonly string logFile;

        public ReminderTests(DirectoryFixture fixture)
        {
            this.fixture = fixture;
            fixture.Smtp.ClearReceivedEmail();
            string name = Guid.NewGuid().ToString();
            configFile = Path.Combine(fixture.Folder, name + ".config");
            logFile = Path.Combine(fixture.Folder, name + ".log");
        }

        /// <summary>
        /// Builds one settings item with a 90-day maximum age and a 7,5,3 schedule; the subject and
        /// HTML body carry every token so the tests can see each substitution.
        /// </summary>
        private ConfigurationItem Item(MessageMode mode)
        {
            return new ConfigurationItem()
            {
                MaximumPasswordAge = 90, PasswordAgeUnit = PasswordAgeUnit.Day, AdBindPath = fixture.BindPath,
                AdSearchString = "(&(objectcategory=person)(objectclass=user))", AdUserEmailAttribute = "mail",
                SmtpServer = "127.0.0.1", SmtpPort = fixture.Smtp.Configuration.Port,
                Schedule = new ConfigurationSchedule() { DaysBeforeExpirationToSend = "7,5,3" },
                Message = new ConfigurationMessage()
                {
                    MessageMode = mode, Subject = "%NumberOfDays% days left for %SAMAccountName%", FromAddress = "sender@peopleminder.test",
                    MessageBody = new XmlDocument().CreateCDataSection("<p>%Mail%;%UserPrincipalName%;%SAMAccountName%;%NumberOfDays%</p>")
                }
            };
        }

        private void Save(params ConfigurationItem[] items)
        {
            // Info level with append mode makes the run write the lines the tests search for into
            // logFile.
            ConfigurationSet configSet = new ConfigurationSet() { LogFileName = logFile, LoggingLevel = LoggingLevel.Info, LoggingMode = LoggingMode.Append };
            configSet.Configurations.AddRange(items);
            XmlHelper<ConfigurationSet>.SaveXmlData(configFile, configSet);
        }

        private static void Call(string method, params object[] args)
        {
            // Exceptions thrown by the called method arrive wrapped in a TargetInvocationException
            // and fail the test.
            typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private MimeMessage[] Received()
        {
            // Each raw SMTP message is parsed with MimeKit so the tests can read its recipient,
            // subject and HTML body.
            return fixture.Smtp.ReceivedEmail.Select(m => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(m.Data)))).ToArray();
        }

        private string Log()
        {
            // Returns an empty string when nothing was logged, so Contains checks fail with an
            // assertion message rather than a missing-file exception.
            return File.Exists(logFile) ? File.ReadAllText(logFile) : string.Empty;
        }

        [Fact]
        public void SendModeMailsEachScheduledUser()
        {
            ConfigurationItem item = Item(MessageMode.Send);
            item.AdUserName = DirectoryFixture.AdminDn;
            item.AdPassword = DirectoryFixture.AdminPassword;
            Save(item);

            Call("ProcessConfigurationFile", configFile);

            // Sorting by subject puts "5 days left for five" before "7 days left for seven".
            MimeMessage[] received = Received().OrderBy(m => m.Subject).ToArray();
            Assert.Equal(new[] { "five@peopleminder.test", "seven@peopleminder.test" }, received.Select(m => m.To.Mailboxes.Single().Address));
            Assert.Equal("5 days left for five", received[0].Subject);
            Assert.Contains("<p>seven@peopleminder.test;seven@upn.test;seven;7</p>", received[1].HtmlBody);
        }

        [Fact]
        public void TestModeOnlyLogs()
        {
            // No directory user name or password is set here, yet the test expects both users to
            // be found.
            Save(Item(MessageMode.Test));

            Call("ProcessConfigurationFile", configFile);

            Assert.Empty(fixture.Smtp.ReceivedEmail);
            Assert.Contains("seven@peopleminder.test password expires in 7 Day(s)", Log());
            Assert.Contains("five@peopleminder.test password expires in 5 Day(s)", Log());
        }

        [Fact]
        public void MinutesUnitReadsMaximumAgeAsMinutes()
        {
            // Minutes since seven's password was set; the maximum age below is that count rounded
            // down plus 5, so seven has between 4 and 5 minutes left, e.g. 119,580.4 minutes gives
            // a maximum of 119,585 and 4.6 minutes left, which the test expects to match the
            // schedule value 5.
            double minutes = (DateTime.Now - fixture.SevenSetAt).TotalMinutes;
            // When the fraction is above 0.9 the minute count could roll over before the run;
            // sleeping 7 seconds (about 0.12 minutes) carries it past the next whole minute.
            if (minutes % 1 > 0.9)
            {
                // Keep clear of a minute boundary between here and the run.
                System.Threading.Thread.Sleep(7000);
                minutes = (DateTime.Now - fixture.SevenSetAt).TotalMinutes;
            }
            ConfigurationItem item = Item(MessageMode.Send);
            item.PasswordAgeUnit = PasswordAgeUnit.Minute;
            item.MaximumPasswordAge = (int)minutes + 5;
            item.Schedule.DaysBeforeExpirationToSend = "5";
            Save(item);

            Call("ProcessConfigurationFile", configFile);

            // Only seven matches: five is already past this short maximum and far has weeks left.
            Assert.Equal("5 days left for seven", Received().Single().Subject);
        }

        [Fact]
        public void UnreadableSettingsGoToTheFatalLog()
        {
            // The missing file and this unreadable file should each add a line to the fatal
            // configuration log.
            File.WriteAllText(configFile, "not XML");
            string workFolder = Environment.CurrentDirectory;
            // A new application domain starts LoggingHelper from its defaults, as a run does.
            // It is not unloaded: unloading a domain can crash Mono's thread pool later on.
            AppDomain domain = AppDomain.CreateDomain("settings", null, AppDomain.CurrentDomain.SetupInformation);
            string output;
            try
            {
                // Values cross into the new domain through SetData and GetData, which
                // ReadSettingsInFolder reads.
                domain.SetData("folder", fixture.Folder);
                domain.SetData("files", new[] { "missing.config", configFile });
                domain.DoCallBack(ReadSettingsInFolder);
                output = (string)domain.GetData("output");
            }
            finally
            {
                // The current directory is shared by the whole process, so the change made inside
                // the other domain is undone here.
                Environment.CurrentDirectory = workFolder;
            }

            Assert.Contains("PeopleMinder_FatalConfigurationError.log", output);
            string[] fatalLog = File.ReadAllLines(Path.Combine(fixture.Folder, "PeopleMinder_FatalConfigurationError.log"));
            Assert.Contains(fatalLog, line => line.Contains("Fatal Configuration Error File missing.config was not found."));
            Assert.Contains(fatalLog, line => line.Contains("Fatal Configuration Error There is an error in XML document"));
        }

        /// <summary>
        /// Runs inside the new domain: it moves to the fixture folder so the fatal log is written
        /// there, captures console output in a StringWriter, processes each file in order and hands
        /// the captured text back through the domain's data.
        /// </summary>
        private static void ReadSettingsInFolder()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            Environment.CurrentDirectory = (string)domain.GetData("folder");
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            foreach (string file in (string[])domain.GetData("files"))
            {
                Call("ProcessConfigurationFile", file);
            }
            domain.SetData("output", output.ToString());
        }

        [Fact]
        public void WrongDirectoryPasswordIsLogged()
        {
            ConfigurationItem item = Item(MessageMode.Send);
            item.AdUserName = DirectoryFixture.AdminDn;
            item.AdPassword = "wrong";
            Save(item);

            Call("ProcessConfigurationFile", configFile);

            // The failed bind sends nothing, but the run still logs the exception and reaches its
            // closing log line.
            Assert.Empty(fixture.Smtp.ReceivedEmail);
            Assert.Contains("Unhandled exception occurred", Log());
            Assert.Contains("Ending Reminder Email Processing", Log());
        }

        [Fact]
        public void TestMessageGoesToTheGivenAddressForEachItem()
        {
            // Two items, so one call with a valid address sends two messages.
            Save(Item(MessageMode.Test), Item(MessageMode.Test));

            Call("ProcessTestMessages", configFile, "admin@peopleminder.test");
            // The second call sends nothing and only logs the failure for the bad address.
            Call("ProcessTestMessages", configFile, "not an address");

            MimeMessage[] received = Received();
            Assert.Equal(2, received.Length);
            Assert.All(received, m => Assert.Equal("admin@peopleminder.test", m.To.Mailboxes.Single().Address));
            Assert.Equal("Test 7 days left for the SAM account name", received[0].Subject);
            // The test message fills the tokens with fixed sample values and a 7-day count rather
            // than a directory user, and the subject gains a "Test " prefix.
            Assert.Contains("<p>mail@mailproperty.com;the user principal name;the SAM account name;7</p>", received[0].HtmlBody);
            Assert.Contains("Error sending to not an address", Log());
        }

        [Fact]
        public void FindDirectoryEntryBindsByGuid()
        {
            Guid guid = Guid.NewGuid();
            ConfigurationItem item = Item(MessageMode.Test);
            item.AdUserName = DirectoryFixture.AdminDn;
            item.AdPassword = DirectoryFixture.AdminPassword;

            using (System.DirectoryServices.DirectoryEntry entry = AdHelper.FindDirectoryEntry(guid, item))
            {
                // The GUID is written in ToByteArray order as hex without dashes, so the first
                // three groups are byte-reversed: 00112233-4455-6677-8899-aabbccddeeff gives
                // 33221100554477668899AABBCCDDEEFF.
                Assert.Equal("LDAP://<GUID=" + BitConverter.ToString(guid.ToByteArray()).Replace("-", "") + ">", entry.Path);
                Assert.Equal(DirectoryFixture.AdminDn, entry.Username);
            }
        }
    }
}
