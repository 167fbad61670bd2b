using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DiskFerretTests
{
    /// <summary>
    /// Runs the programs as a user does, under Mono, with the settings shipped beside them: the
    /// test command starts the mail server (Maildir in MAILDIR) and the licence stand-in.
    /// </summary>
    public class ProgramTests
    {
        public static string Run(string exe, string args, out int exitCode)
        {
            string dir = Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location);
            // The executable path is quoted so a folder with spaces stays one argument.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = dir,
            };
            using (Process process = Process.Start(info))
            {
                // Output is read asynchronously before waiting, so a full pipe cannot block the
                // child while this thread waits for it to exit.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                // A process still running after 30 seconds is killed, so a hung program fails the
                // test instead of stalling the run.
                bool ended = process.WaitForExit(30000);
                if (!ended)
                    process.Kill();
                Assert.True(ended, exe + " did not end by itself");
                exitCode = process.ExitCode;
                return output.Result;
            }
        }

        /// <summary>
        /// The mails in the Maildir that hold this text.
        /// </summary>
        public static string[] Mails(string text)
        {
            // Only the "new" folder is searched, where the mail server delivers unread messages.
            return Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("MAILDIR"), "new"))
                .Select(File.ReadAllText)
                .Where(mail => mail.Contains(text))
                .ToArray();
        }

        [Fact]
        public void EmailTestSendsTheMail()
        {
            // A unique subject lets Mails find exactly this test's message among earlier ones.
            string subject = "Test " + Guid.NewGuid();
            string output = Run("EmailTest.exe", "admin@localhost \"" + subject + "\" Body", out int exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("Test email successfully sent.", output);
            string mail = Assert.Single(Mails("Subject: " + subject));
            Assert.Contains("To: admin@localhost", mail);
            // Trailing whitespace is trimmed first, so the body must be the last text in the
            // message.
            Assert.EndsWith("Body", mail.TrimEnd());
        }

        [Fact]
        public void EmailTestWantsThreeArguments()
        {
            string output = Run("EmailTest.exe", "admin@localhost Subject", out int exitCode);

            Assert.Equal(1, exitCode);
            Assert.Contains("Syntax is: EmailTest to subject body", output);
        }

        [Fact]
        public void ServiceDebugStartIsRefusedByTheLicence()
        {
            string output = Run("DiskFerretService.exe", "/d", out int exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("Service Started", output);
            Assert.Contains("Licence: Licence refused", output);
            Assert.DoesNotContain("Monitoring", output);
        }
    }
}
