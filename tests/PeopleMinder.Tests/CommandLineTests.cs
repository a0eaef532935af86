/*
 * Runs the built PeopleMinder.exe under mono as a separate process and checks its console output,
 * its exit code and the files it leaves in its working folder. xUnit makes a new instance for each
 * test, so each test gets its own empty temporary folder as the working directory, and Dispose
 * deletes it. The tests check the help text, the blank settings file that /writeblankconfig
 * writes, and that each licensed job stops at the licence check.
 */
using System;
using System.Diagnostics;
using System.IO;
using MitaNix.PeopleMinder.Configuration;
using MitaNix.PeopleMinder.Helper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MitaNix.PeopleMinder.Tests
{
    /// <summary>
    /// Runs the built program as a process under mono, since CheckLicense ends the process.
    /// </summary>
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// Tests run one at a time across the whole assembly; ReminderTests changes the
        /// process-wide current directory and shares one SMTP server between its tests.
        /// </summary>
        private readonly string workFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(workFolder, true);
        }

        private string Run(out int exitCode, params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PeopleMinder.exe"), string.Join(" ", args)));
            startInfo.WorkingDirectory = workFolder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                // Standard output is read to the end before WaitForExit so that a full pipe buffer
                // cannot block the child while the test waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        [Fact]
        public void HelpAndUnknownSwitchesShowUsage()
        {
            int exitCode;
            // Both "/?" and a switch the program does not know print the same usage text.
            Assert.Contains("PeopleMinder Command Line Options", Run(out exitCode, "/?"));
            Assert.Contains("PeopleMinder Command Line Options", Run(out exitCode, "/unknown"));
        }

        [Fact]
        public void WriteBlankConfigWritesReadableStartingSettings()
        {
            int exitCode;
            Run(out exitCode, "/writeblankconfig");

            // The file name is relative to the working directory, which is why Run sets it to
            // workFolder.
            ConfigurationSet configSet = XmlHelper<ConfigurationSet>.GetXmlData(Path.Combine(workFolder, "PeopleMinder.config"));
            ConfigurationItem item = Assert.Single(configSet.Configurations);
            Assert.Equal(MessageMode.Test, item.Message.MessageMode);
            Assert.Equal("7,5,3,2,1", item.Schedule.DaysBeforeExpirationToSend);
            Assert.Contains("%NumberOfDays%", item.Message.MessageBody.Value);
        }

        [Fact]
        public void LicensedJobsEndAtTheLicenceCheck()
        {
            // The empty string starts a plain run with no switches.
            foreach (string args in new[] { "", "/register", "/testemail someone@peopleminder.test" })
            {
                int exitCode;
                string output = Run(out exitCode, args);
                Assert.Contains("You do not have a valid license", output);
                Assert.Contains(LicenseHelper.SupportContact, output);
                // Each job exits with code 0 even though it refused to run.
                Assert.Equal(0, exitCode);
            }
            // The settings were never read.
            Assert.False(File.Exists(Path.Combine(workFolder, "PeopleMinder_FatalConfigurationError.log")));
        }
    }
}
