using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class XtractCustomActionTests : IDisposable
    {
        private readonly string tempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(tempDir, true);
        }

        private string NewSupportDir(int exitCode)
        {
            string supportDir = Directory.CreateDirectory(Path.Combine(tempDir, "support" + exitCode)).FullName;
            string setup = Path.Combine(supportDir, "Ixrivex3DPluginSetup.exe");
            File.WriteAllText(setup, "#!/bin/sh\necho \"$@\" > args.txt\nexit " + exitCode + "\n");
            Process.Start("chmod", "+x \"" + setup + "\"").WaitForExit();
            return supportDir;
        }

        [Fact]
        public void InstallAddinsRunsSetupAndMapsItsExitCode()
        {
            string installFolder = Path.Combine(tempDir, "Plug In");
            string supportDir = NewSupportDir(0);
            Assert.Equal("", XtractCustomAction.XtractCustomAction.InstallAddins(supportDir, true, installFolder));
            Assert.Equal("/S /INSTALL_REPORT_ADDINS /D=" + installFolder, File.ReadAllText(Path.Combine(supportDir, "args.txt")).Trim());

            string failingDir = NewSupportDir(3);
            Assert.Equal("Installation of: " + Path.Combine(failingDir, "Ixrivex3DPluginSetup.exe") + " failed, return code: 3",
                XtractCustomAction.XtractCustomAction.InstallAddins(failingDir, false, installFolder));
        }

        [Fact]
        public void InstallAddinsWithoutSetupSaysItDoesNotExist()
        {
            Assert.Equal("Unable to install/verify IxrivexReportAddins since this file does not exist: " + Path.Combine(tempDir, "Ixrivex3DPluginSetup.exe"),
                XtractCustomAction.XtractCustomAction.InstallAddins(tempDir, false, Path.Combine(tempDir, "out")));
        }

        [Fact]
        public void InstallAddinsRemovesOldAddinsFirst()
        {
            string officeDir = Directory.CreateDirectory(Path.Combine(tempDir, "C:\\Program Files (x86)\\Microsoft Office", "Office16")).FullName;
            string commonDir = Directory.CreateDirectory(Path.Combine(tempDir, "C:\\Program Files (x86)\\Common Files", "Addins")).FullName;
            string[] oldAddins = { Path.Combine(officeDir, "GLvWAddin.dotm"), Path.Combine(officeDir, "ReportBuilder.dotm"), Path.Combine(commonDir, "ReportBuilder.ppam") };
            foreach (string file in oldAddins)
            {
                File.WriteAllText(file, "old");
            }
            File.SetAttributes(oldAddins[1], FileAttributes.ReadOnly);
            string other = Path.Combine(officeDir, "Other.dotm");
            File.WriteAllText(other, "other");
            string workingDir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = tempDir;
            try
            {
                XtractCustomAction.XtractCustomAction.InstallAddins(tempDir, false, Path.Combine(tempDir, "out"));
            }
            finally
            {
                Environment.CurrentDirectory = workingDir;
            }

            Assert.All(oldAddins, file => Assert.False(File.Exists(file)));
            Assert.True(File.Exists(other));
        }
    }
}
