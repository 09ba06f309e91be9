/*
 * Runs the built SetDirtoryRight program against WMI rows for its own folder's drive and security
 * entries. On FAT32 it must change nothing. On NTFS it adds an Everyone entry with the
 * Administrators entry's mask and flags and prints its completion message. A second run changes
 * nothing, and an Everyone entry with a smaller mask is raised.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace K3ServiceTool.Tests
{
    public class SetDirtoryRightTests : MachineTest
    {
        [Fact]
        public void SetDirtoryRightGivesEveryoneFullControlOfItsNtfsFolderOnce()
        {
            string app = CopyBuildOutput("SetDirtoryRight");
            string program = Path.Combine(app, "SetDirtoryRight.exe");
            string folder = "<Win32_LogicalFileSecuritySetting Path='" + app + "'><Ace Name='Administrators' Domain='BUILTIN' SID='01020000000000052000000020020000' AccessMask='2032127' AceFlags='3' AceType='0' /></Win32_LogicalFileSecuritySetting>";
            // The first character of the folder path is its drive letter, so this disk row is the
            // program's own drive.
            Machine("<Wmi><Win32_LogicalDisk Name='" + app.Substring(0, 1) + ":' FileSystem='FAT32' />" + folder + "</Wmi>");
            string before = File.ReadAllText(DataFile);

            // On FAT32 there is no completion message and the data file stays exactly as it was.
            Assert.DoesNotContain("系统设置完成", Run(program));
            Assert.Equal(before, File.ReadAllText(DataFile));

            Machine("<Wmi><Win32_LogicalDisk Name='" + app.Substring(0, 1) + ":' FileSystem='NTFS' />" + folder + "</Wmi>");
            Assert.Contains("系统设置完成", Run(program));
            XElement everyone = Data.Descendants("Ace").Last();
            Assert.Equal("Everyone", (string)everyone.Attribute("Name"));
            Assert.Equal("2032127", (string)everyone.Attribute("AccessMask"));
            Assert.Equal("3", (string)everyone.Attribute("AceFlags"));
            // Only the start of the SID is checked.
            Assert.StartsWith("010100000000000100000000", (string)everyone.Attribute("SID"));

            // Once the entry is granted, a rerun must leave the file untouched.
            string granted = File.ReadAllText(DataFile);
            Assert.DoesNotContain("系统设置完成", Run(program));
            Assert.Equal(granted, File.ReadAllText(DataFile));

            // Everyone with read and execute only still gains full control.
            Machine("<Wmi><Win32_LogicalDisk Name='" + app.Substring(0, 1) + ":' FileSystem='NTFS' />" + folder.Replace("</Win32", "<Ace Name='Everyone' Domain='' SID='010100000000000100000000' AccessMask='1179817' AceFlags='3' AceType='0' /></Win32") + "</Wmi>");
            Assert.Contains("系统设置完成", Run(program));
            Assert.Equal("2032127", (string)Data.Descendants("Ace").Last().Attribute("AccessMask"));
        }
    }
}
