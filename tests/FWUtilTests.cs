using System;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace FWLogBeta.Tests
{
    public class FWUtilTests
    {
        [Fact]
        public void EncryptStringRoundTripsThroughDecryptString()
        {
            string strCipher = FWUtil.EncryptString("CSLE (Porsche) 900", "wheel pass phrase");

            Assert.NotEqual("CSLE (Porsche) 900", strCipher);
            Assert.Equal("CSLE (Porsche) 900", FWUtil.DecryptString(strCipher, "wheel pass phrase"));
        }

        [Fact]
        public void DecryptStringWithTheWrongPassPhraseFails()
        {
            string strCipher = FWUtil.EncryptString("CSLE (Porsche) 900", "wheel pass phrase");

            Assert.Equal("Error...", FWUtil.DecryptString(strCipher, "another pass phrase"));
        }

        [Fact]
        public void ResultOfAPICallTellsWhyCreateFileFailed()
        {
            using (SafeFileHandle hFile = Win32.CreateFile(@"\\?\hid#vid_0eb7&pid_ffff#0#{4d1e55b2-f16f-11cf-88cb-001111000030}", Win32.GENERIC_READ, 0, IntPtr.Zero, Win32.OPEN_EXISTING, 0, 0))
            {
                Assert.True(hFile.IsInvalid);
                Assert.Equal("FWUtil::ResultOfAPICall CreateFile : Result = The system cannot find the file specified.",
                             FWUtil.ResultOfAPICall("CreateFile").TrimEnd('\0'));
            }
        }
    }
}
