/*
 * Console logging: GetLogger ignores the version and hands back a logger tagged with the type.
 * Each call writes one line of local time, level, the type's short name and the message to
 * Console.Out, where the mofcomp failure test captures it by redirecting the console.
 */
using System;

namespace Torritix.Services.SupportAssist.Logger
{
    public interface ILogger
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);
    }

    /// <summary>
    /// Hands out loggers that write a line each to the console: time, level, type and message.
    /// </summary>
    public static class LogManager
    {
        public static ILogger GetLogger(Type type, string version)
        {
            // A new logger on every call; version is not used.
            return new ConsoleLogger(type);
        }

        private class ConsoleLogger : ILogger
        {
            private readonly Type _type;

            public ConsoleLogger(Type type)
            {
                _type = type;
            }

            public void Info(string message) => Write("INFO", message);

            public void Warn(string message) => Write("WARN", message);

            public void Error(string message) => Write("ERROR", message);

            /// <summary>
            /// The exception goes in through its ToString, which includes the stack trace.
            /// </summary>
            public void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception);

            private void Write(string level, string message)
            {
                // The line is written at call time to whatever Console.Out is then, and Name has
                // no namespace part.
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {_type.Name}: {message}");
            }
        }
    }
}
