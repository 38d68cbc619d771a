using System.IO;
using System.Text;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading
{
    /// <summary>
    /// Writes everything to two writers, the console and the log file. Closing it closes only the
    /// second one, so the console stays open.
    /// </summary>
    public class CustomTextWriter : TextWriter
    {
        private readonly TextWriter first;
        private readonly TextWriter second;

        public CustomTextWriter(TextWriter first, TextWriter second)
        {
            this.first = first;
            this.second = second;
        }

        public override Encoding Encoding
        {
            get { return first.Encoding; }
        }

        public override void Write(char value)
        {
            first.Write(value);
            second.Write(value);
        }

        public override void Write(string value)
        {
            first.Write(value);
            second.Write(value);
        }

        public override void Flush()
        {
            first.Flush();
            second.Flush();
        }

        public override void Close()
        {
            Flush();
            second.Close();
        }
    }
}
