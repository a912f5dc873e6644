/*
 * Tests the activation helpers end to end: they find the activation script, set a KMS host, run
 * activation, and turn the refusal in the output into an error keyword. That keyword then goes to
 * GetErrorSolution, which returns the advice text. xUnit builds a new instance per test, so each
 * test gets its own random temporary folder as the process's current directory. Dispose restores
 * the previous directory and deletes that folder.
 */
using System;
using System.IO;
using Xunit;

namespace TALROTEC.Tests
{
    // On Linux C:\Windows\System32 and C:\Program Files\Microsoft Office are folder names relative to
    // the working directory: each test builds that layout in a temporary folder with the stand-in
    // scripts of stubs/ and works from there (test.sh puts stubs/ on PATH for cmd.exe and cscript).
    public class ActivationTests : IDisposable
    {
        /// <summary>
        /// Resolved once from the test assembly's folder by climbing five levels, so it does not
        /// depend on the current directory that every test changes.
        /// </summary>
        private static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        /// <summary>
        /// Captured before the constructor switches directories, so Dispose can move the process
        /// back out of root before deleting it.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ActivationTests()
        {
            Directory.CreateDirectory(root);
            Directory.SetCurrentDirectory(root);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            // Restoring first means root is no longer current when it is removed recursively with
            // everything the test copied in.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The folder is created if needed, but File.Copy does not overwrite, so each script name
        /// can be copied into a folder only once.
        /// </summary>
        private static void CopyStub(string name, string folder)
        {
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(stubs, name), Path.Combine(folder, name));
        }

        [Fact]
        public void WindowsActivationSetsTheHostAndGivesAdviceForTheRefusal()
        {
            CopyStub("slmgr.vbs", @"C:\Windows\System32");
            var slmgrPath = ProjUtil.FindSlmgr();
            // The expected path joins the one-name folder and the script, showing FindSlmgr
            // searched relative to root.
            Assert.Equal(Path.Combine(@"C:\Windows\System32", "slmgr.vbs"), slmgrPath);

            Assert.Contains("Key Management Service machine name set to kms.campus.example successfully.", ProjUtil.SetWindowsKmsHost(slmgrPath, ProjUtil.KMS_HOST));

            var output = ProjUtil.ActivateWindows(slmgrPath);
            Assert.Contains(ProjUtil.KMS_HOST, output);
            // The same keyword is extracted twice here; extraction must be repeatable on the same
            // output.
            Assert.Equal("0xC004F074", ProjUtil.ExtractErrorKeyword(output));
            Assert.Contains("(UTC +8) Taipei", ProjUtil.GetErrorSolution(ProjUtil.ExtractErrorKeyword(output)));
        }

        [Fact]
        public void OfficeActivationUsesTheNewestVersionAndGivesAdviceForTheRefusal()
        {
            // Before the slash is one folder name on Linux, and each part after a slash is a real
            // subfolder, so two version folders sit side by side.
            CopyStub("ospp.vbs", @"C:\Program Files\Microsoft Office/OFFICE14");
            CopyStub("ospp.vbs", @"C:\Program Files\Microsoft Office/OFFICE16");
            var osppPath = ProjUtil.FindOspp();
            // OFFICE16 wins over OFFICE14, and the returned path keeps the mixed separators as
            // built.
            Assert.Equal(@"C:\Program Files\Microsoft Office/OFFICE16/ospp.vbs", osppPath);

            // The proxy host is set here, not KMS_HOST, and the activation output below must echo
            // it.
            Assert.Contains("Successfully applied setting.", ProjUtil.SetOfficeKmsHost(osppPath, ProjUtil.PROXY_KMS_HOST));

            var output = ProjUtil.ActivateOffice(osppPath);
            Assert.Contains(ProjUtil.PROXY_KMS_HOST, output);
            Assert.Equal("0xC004F074", ProjUtil.ExtractErrorKeyword(output));
            Assert.Contains("(UTC +8) Taipei", ProjUtil.GetErrorSolution(ProjUtil.ExtractErrorKeyword(output)));
        }

        [Fact]
        public void AdviceKeepsUnknownOutputAndFindsChineseKeywords()
        {
            var advice = ProjUtil.GetErrorSolution(ProjUtil.ExtractErrorKeyword("Error: something unknown"));
            // Unrecognised output is kept verbatim, framed by dashed lines joined with
            // Environment.NewLine.
            Assert.Contains("----------" + Environment.NewLine + "Error: something unknown" + Environment.NewLine + "----------", advice);

            var keyword = ProjUtil.ExtractErrorKeyword("錯誤: 報告的計數不足。");
            // The prefix up to the colon and the trailing full-width period are both dropped from
            // the keyword.
            Assert.Equal("報告的計數不足", keyword);
            Assert.Contains("KMS伺服器計數不足", ProjUtil.GetErrorSolution(keyword));
        }
    }
}
