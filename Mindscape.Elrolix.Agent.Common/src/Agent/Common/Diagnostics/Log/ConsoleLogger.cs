namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
    /// <summary>
    /// Writes command output to the console; exceptions go to standard error, with their stack
    /// traces only when verbose.
    /// </summary>
    public class ConsoleLogger : IOutputLogger
    {
        private readonly bool _verbose;

        public ConsoleLogger(bool verbose)
        {
            _verbose = verbose;
        }

        public void Write(string value)
        {
            Console.Write(value);
        }

        public void WriteLine()
        {
            Console.WriteLine();
        }

        public void WriteLine(string value)
        {
            Console.WriteLine(value);
        }

        public void WriteLine(string format, params object[] values)
        {
            Console.WriteLine(format, values);
        }

        public void WriteException(Exception exception)
        {
            Console.Error.WriteLine(_verbose ? exception.ToString() : exception.Message);
        }

        /// <summary>
        /// The console stays open for other writers; only pending output is flushed.
        /// </summary>
        public void Dispose()
        {
            Console.Out.Flush();
        }
    }
}
