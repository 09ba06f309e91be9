/*
 * Logging contract with three levels; each method accepts any object as the message.
 */
namespace Kingdee.DeskTool.Detector.Common.Log
{
    /// <summary>
    /// 日志接口
    /// </summary>
    public interface ILog
    {
        void Error(object message);

        void Infor(object message);

        void Warn(object message);
    }
}
