namespace Mirinex.Log
{
    /// <summary>
    /// The library's logging: Root writes each error with its exception to standard error.
    /// </summary>
    public class Logger
    {
        public static Logger Root { get; } = new Logger();

        public void Error(string message, Exception exc)
        {
            Console.Error.WriteLine($"ERROR {message}{Environment.NewLine}{exc}");
        }
    }
}
