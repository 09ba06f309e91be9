/*
 * Checks that LogManager.Warn appends the level tag and message to today's file under SysLoger in
 * the application base folder.
 */
using System;
using System.IO;
using Kingdee.DeskTool.Detector.Common.Log;
using Xunit;

namespace K3ServiceTool.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogManagerWritesIntoTheDailyFileUnderSysLoger()
        {
            // The GUID makes the message unique to this run.
            string message = "log test " + Guid.NewGuid();
            LogManager.Warn(message);

            string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SysLoger", DateTime.Now.ToString("yyyyMMdd") + ".log"));
            Assert.Contains("Warn:", text);
            Assert.Contains(message, text);
        }
    }
}
