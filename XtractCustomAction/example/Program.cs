using System;

namespace XtractCustomActionExample
{
    /// <summary>
    /// Does the installer's part: checks admin rights, then runs InstallAddins with the command line.
    /// </summary>
    public class Program
    {
        public static int Main(String[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: XtractCustomActionExample.exe <supportDir> <true|false installReportBuilder> <installFolder>");
                return 1;
            }
            Console.WriteLine("User is administrator: " + XtractCustomAction.XtractCustomAction.IsUserAdministrator());
            String errorMsg = XtractCustomAction.XtractCustomAction.InstallAddins(args[0], Boolean.Parse(args[1]), args[2]);
            if (errorMsg != "")
            {
                Console.WriteLine(errorMsg);
                return 1;
            }
            Console.WriteLine("Install succeeded");
            return 0;
        }
    }
}
