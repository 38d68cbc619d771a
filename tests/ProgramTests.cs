/*
 * Runs the built program as a child process from a fresh test folder and answers its sheet-number
 * prompt with 9. It then checks that the program prints its usage text and writes exactly one log
 * file under that folder's Logs directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void AChoiceNotOnTheMenuShowsHowToCallWithItsLogInsideTheLogsDirectory()
        {
            // Constructing the platform creates a new folder named by a GUID and writes the
            // settings that point the logs under it.
            TestPlatform platform = new TestPlatform();
            ProcessStartInfo start = new ProcessStartInfo("dotnet", string.Format("\"{0}\"", Path.Combine(AppContext.BaseDirectory, "CompaniesFromExcel.dll")))
            {
                WorkingDirectory = platform.Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            string output;
            using (Process program = Process.Start(start))
            {
                program.StandardInput.WriteLine("9");
                // Closing input gives the program end of input after the one answer.
                program.StandardInput.Close();
                output = program.StandardOutput.ReadToEnd();
                // Standard error is drained, though never checked.
                program.StandardError.ReadToEnd();
                program.WaitForExit();
            }

            // Main ends in Console.ReadKey, which fails once the input is redirected.
            Assert.Contains("insert sheet number" + Environment.NewLine + "Invalid call. Ex. CompaniesFromExcel.dll sheet=<sheet>", output);
            // The folder is new, so any match comes from this run.
            Assert.Single(Directory.GetFiles(Path.Combine(platform.Folder, "Logs"), "Companies Extract Log *.txt"));
        }
    }
}
