/*
 * Prepares one shared environment for ReminderTests: an OpenLDAP directory loaded with four test
 * users and a loopback SMTP server, each on a port picked at start-up. The constructor copies the
 * directory settings files into a new temporary folder, writes an LDIF file of users, loads it
 * offline with slapadd, then starts slapd and waits until its port accepts connections. BindPath
 * and the public fields tell the tests where to connect, and Dispose kills slapd, stops the SMTP
 * server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using netDumbster.smtp;

namespace MitaNix.PeopleMinder.Tests
{
    /// <summary>
    /// Starts OpenLDAP's slapd, the stand-in directory, and a loopback SMTP server for the
    /// reminder tests, and stops both at the end.
    /// </summary>
    public class DirectoryFixture : IDisposable
    {
        public const string BaseDn = "dc=peopleminder,dc=test";
        public const string AdminDn = "cn=admin," + BaseDn;
        public const string AdminPassword = "secret";

        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// With the 90-day maximum used in ReminderTests, this leaves seven just under 7 days
        /// before expiry, which the tests expect to be reported as 7.
        /// </summary>
        public readonly DateTime SevenSetAt = DateTime.Now.AddDays(-83).AddHours(-1);
        public readonly int LdapPort = FreePort();
        public readonly SimpleSmtpServer Smtp = SimpleSmtpServer.Start(FreePort());
        private readonly Process slapd;

        public DirectoryFixture()
        {
            // The copied files include slapd.conf, which slapadd and slapd read relative to
            // Folder.
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            Directory.CreateDirectory(Path.Combine(Folder, "db"));

            StringBuilder ldif = new StringBuilder(string.Format("dn: {0}\nobjectClass: dcObject\nobjectClass: organization\no: test\ndc: peopleminder\n", BaseDn));
            // Ages against a 90-day maximum: seven has just under 7 days left and five just under
            // 5, which the reminder tests expect mail for; far has 60 days left, outside any
            // schedule they use; nomail has just under 3 days but no mail attribute, and no test
            // expects mail for it.
            AddUser(ldif, "seven", SevenSetAt, true);
            AddUser(ldif, "five", DateTime.Now.AddDays(-85).AddHours(-1), true);
            AddUser(ldif, "far", DateTime.Now.AddDays(-30), true);
            AddUser(ldif, "nomail", DateTime.Now.AddDays(-87).AddHours(-1), false);
            File.WriteAllText(Path.Combine(Folder, "users.ldif"), ldif.ToString());

            // The database must be filled before the server starts, so slapadd is waited for.
            Start("slapadd", "-f slapd.conf -l users.ldif").WaitForExit();
            // With -d, slapd stays in the foreground, so this Process is the server itself and
            // Dispose can kill it.
            slapd = Start("slapd", string.Format("-f slapd.conf -h ldap://127.0.0.1:{0}/ -d 0", LdapPort));
            // Polls up to 101 times, 100 ms apart (about 10 seconds), for slapd to accept a TCP
            // connection; after the last failed try the SocketException is rethrown and the
            // fixture fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", LdapPort)) { }
                    break;
                }
                catch (SocketException)
                {
                    if (i == 100) throw;
                    Thread.Sleep(100);
                }
            }
        }

        public string BindPath
        {
            get { return string.Format("LDAP://127.0.0.1:{0}/{1}", LdapPort, BaseDn); }
        }

        private static void AddUser(StringBuilder ldif, string name, DateTime pwdLastSet, bool withMail)
        {
            // pwdLastSet is written as a Windows file time (100-nanosecond intervals since 1601
            // UTC), the form Active Directory uses for this attribute.
            ldif.AppendFormat("\ndn: cn={0},{1}\nobjectClass: user\ncn: {0}\nsn: {0}\nobjectCategory: Person\nsAMAccountName: {0}\nuserPrincipalName: {0}@upn.test\npwdLastSet: {2}\n", name, BaseDn, pwdLastSet.ToFileTime());
            if (withMail)
            {
                ldif.AppendFormat("mail: {0}@peopleminder.test\n", name);
            }
        }

        private Process Start(string program, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
            startInfo.WorkingDirectory = Folder;
            startInfo.UseShellExecute = false;
            return Process.Start(startInfo);
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port, which is read back and released
            // for slapd or the SMTP server to use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            slapd.Kill();
            slapd.WaitForExit();
            Smtp.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
