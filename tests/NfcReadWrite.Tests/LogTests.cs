/*
 * Checks that NFCRWHandle.saveLog appends the line plus "\n" to Log/writeLog-yyyyMMdd.log under
 * the current directory, with a GUID making the line unique.
 */
using System;
using System.IO;
using NfcReadWrite.NfcHandle;
using Xunit;

namespace NfcReadWrite.Tests
{
    public class LogTests
    {
        [Fact]
        public void LineIsAppendedToTodaysFileInTheLogFolder()
        {
            string line = "log test " + Guid.NewGuid();
            NFCRWHandle.saveLog(line);

            string path = Path.Combine(Environment.CurrentDirectory, "Log", "writeLog-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Contains(line + "\n", File.ReadAllText(path));
        }
    }
}
