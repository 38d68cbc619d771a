using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void AChoiceNotOnTheMenuShowsHowToCallWithItsLogInsideTheLogsDirectory()
        {
            TestPlatform platform = new TestPlatform();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader("9" + Environment.NewLine));
            Console.SetOut(output);
            try
            {
                // Main ends in Console.ReadKey, which throws when the input is redirected.
                Assert.Throws<TargetInvocationException>(() => typeof(ExtractCompaniesFromExcel).Assembly.EntryPoint.Invoke(null, null));
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Invalid call. Ex.", output.ToString());
            Assert.Single(Directory.GetFiles(Path.Combine(platform.Folder, "Logs"), "Companies Extract Log *.txt"));
        }
    }
}
