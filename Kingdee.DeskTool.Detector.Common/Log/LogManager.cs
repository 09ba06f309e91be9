/*
 * Static front for logging that forwards each call to a single FileLoger, created when the class
 * is first used.
 */
namespace Kingdee.DeskTool.Detector.Common.Log
{
    public class LogManager
    {
        public static void Error(object message)
        {
            log.Error(message);
        }

        public static void Infor(object message)
        {
            log.Infor(message);
        }

        public static void Warn(object message)
        {
            log.Warn(message);
        }

        private static ILog log = new FileLoger();
    }
}
