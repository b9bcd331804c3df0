// Stand-in for SharpDevelop's ICSharpCode.Core.LoggingService, which no NuGet package serves:
// only the members that the drivers call, writing the level and the message to standard error.
using System;

namespace ICSharpCode.Core
{
    /// <summary>
    /// The application's log.
    /// </summary>
    public static class LoggingService
    {
        public static void Error(object message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }

        public static void Warn(object message)
        {
            Console.Error.WriteLine("WARN " + message);
        }
    }
}
