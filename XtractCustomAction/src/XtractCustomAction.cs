/*
 * Removes old Office add-in files from fixed "Program Files (x86)" folders, then, if the process
 * runs as an administrator, runs a setup executable from the support folder and reports the
 * result. InstallAddins drives the whole flow. It calls RemoveOldAddins first, then checks
 * IsUserAdministrator, then hands the launch to runSetupfile, which waits for the process to exit
 * and returns its exit code, or -1 if the launch fails. Results go to the Windows event log
 * through an EventLogTraceListener with source "XtractSetup". The caller gets an empty string on
 * success and an error message otherwise.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;


namespace XtractCustomAction
{
    public class XtractCustomAction
    {

        /// <summary>
        /// Each search has its own try because Directory.GetFiles throws when the root folder is
        /// missing or cannot be read. A failure in one search therefore does not skip the others,
        /// and on a machine without these folders nothing is deleted.
        /// </summary>
        [STAThread()]
        private static void RemoveOldAddins()
        {
            //Removing 32-bit addins
            String installFolderPathX86 = "C:\\Program Files (x86)\\Microsoft Office";
            try
            {
                // AllDirectories makes the search recurse, so matching files in any subfolder
                // below the Office folder are removed too.
                DeleteFilesIfExist(System.IO.Directory.GetFiles(installFolderPathX86, "GLvWAddin.dotm", System.IO.SearchOption.AllDirectories));
            }
            catch (Exception)
            {
            }

            try
            {
                DeleteFilesIfExist(System.IO.Directory.GetFiles(installFolderPathX86, "ReportBuilder.dotm", System.IO.SearchOption.AllDirectories));
            }
            catch (Exception)
            {
            }

            //64-bit OS
            String commonFilesPathX86 = "C:\\Program Files (x86)\\Common Files";
            try
            {
                DeleteFilesIfExist(System.IO.Directory.GetFiles(commonFilesPathX86, "ReportBuilder.ppam", System.IO.SearchOption.AllDirectories));
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Takes the paths already found by GetFiles. A null array throws on Length; the outer
        /// catch swallows that, so the method simply returns.
        /// </summary>
        private static void DeleteFilesIfExist(String[] addinFiles)
        {
            try
            {
                if (addinFiles.Length == 0)
                    return;

                foreach (String addinFile in addinFiles)
                {
                    // Each file has its own try, so a file that can't be deleted does not stop the
                    // others.
                    try
                    {
                        // Ensure that the file is NOT read only
                        System.IO.File.SetAttributes(addinFile, System.IO.FileAttributes.Normal);
                        System.IO.File.Delete(addinFile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        // returns an empty string if anything went fine
        // otherwise, the error message is returned.
        public static String InstallAddins(String supportDir, Boolean installReportBuilder, String installFolder)
        {
            // errorMsg stays empty unless a failure branch sets it, and the empty string is what
            // signals success to the caller.
            String errorMsg = "";

            String reportBuilderParam = "";
            if (installReportBuilder)
            {
                reportBuilderParam = "/INSTALL_REPORT_ADDINS";
            }

            // Cleanup runs before the privilege check, so it is attempted even when the method
            // then returns the admin error.
            RemoveOldAddins();

            if (IsUserAdministrator())
            {
                using (EventLogTraceListener logListener = new EventLogTraceListener("XtractSetup"))
                {
                    // The listener is added to the global Trace listeners and removed again before
                    // this using block disposes it.
                    Trace.Listeners.Add(logListener);

                    //Setup IxrivexReportAddins
                    String ixrivexPlugInExePath = System.IO.Path.Combine(supportDir, "Ixrivex3DPluginSetup.exe");
                    if ((new System.IO.FileInfo(ixrivexPlugInExePath)).Exists)
                    {
                        //Run setup
                        using (Process redistProcess = new Process())
                        {
                            // With installReportBuilder false, the argument becomes "/S  /D=X"
                            // with two spaces; with true, it becomes "/S /INSTALL_REPORT_ADDINS
                            // /D=X". Here X is installFolder, always placed last.
                            String sargs = "/S " + reportBuilderParam + " /D=" + installFolder;
                            ProcessStartInfo startInfo = new ProcessStartInfo
                            {
                                FileName = ixrivexPlugInExePath,
                                Arguments = sargs,
                                WorkingDirectory = supportDir,
                                WindowStyle = ProcessWindowStyle.Normal,
                                UseShellExecute =  false
                            };
                            int returnCode = runSetupfile(redistProcess, startInfo, logListener);

                            // The -1 that runSetupfile returns when the launch throws also lands
                            // here, so it is reported as a failed installation.
                            if (returnCode != 0 && returnCode != 3010 && returnCode != 1641)
                            {
                                logListener.Fail("Installation of: " + ixrivexPlugInExePath + " failed, return code: " + returnCode);
                                errorMsg = "Installation of: " + ixrivexPlugInExePath + " failed, return code: " + returnCode;
                            }
                            else
                            {
                                logListener.WriteLine("Successfully installed setup: " + ixrivexPlugInExePath);
                            }
                        }
                    }
                    else
                    {
                        logListener.Fail("Unable to install/verify IxrivexReportAddins since this file does not exist: " + ixrivexPlugInExePath);
                        errorMsg = "Unable to install/verify IxrivexReportAddins since this file does not exist: " + ixrivexPlugInExePath;
                    }
                    // Removal happens inside the using block so the global Trace.Listeners
                    // collection never keeps a disposed listener. An exception before this line
                    // would skip the removal.
                    Trace.Listeners.Remove(logListener);
                }
            }
            else
            {
                errorMsg = "Admin privileges is required";
            }

            return errorMsg;
        }

        /// <summary>
        /// Install admin setup.
        /// </summary>
        /// <param name="redistProcess"></param>
        /// <param name="startInfo"></param>
        /// <param name="myTraceListener"></param>
        private static int runSetupfile(Process redistProcess, ProcessStartInfo startInfo, EventLogTraceListener myTraceListener)
        {
            try
            {
                redistProcess.StartInfo = startInfo;
                redistProcess.Start();
                // The call blocks until the setup exits. Only then is ExitCode valid to read.
                redistProcess.WaitForExit();
                int returnCode = redistProcess.ExitCode;
                switch (returnCode)
                {
                    case 0:
                    // 3010 and 1641 are the Windows Installer codes for success with a reboot
                    // required or started. They skip the extra log line here, and the caller
                    // treats them as success too.
                    case 3010:
                    case 1641:
                        break;
                    default:
                        // Unexpected codes are logged in hexadecimal, with the method name
                        // "runSetupfile" as the category. For example, 1603 is logged as "Returned
                        // code: 0x643".
                        myTraceListener.WriteLine("Command " + startInfo.FileName + "\nReturned code: 0x" + String.Format("{0:X}", returnCode), System.Reflection.MethodBase.GetCurrentMethod().Name);
                        break;
                }
                return returnCode;
            }
            catch (Exception e)
            {
                // Any failure in starting or waiting, such as a file that cannot be started, is
                // logged by message only. -1 is returned in its place, and the caller treats it as
                // a failed install.
                myTraceListener.WriteLine(e.Message, System.Reflection.MethodBase.GetCurrentMethod().Name);
                return -1;
            }
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role.
        /// Every exception yields false, so InstallAddins then returns the privileges message
        /// instead of failing.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
