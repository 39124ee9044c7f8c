/*
 * Command-line entry point: it hooks assembly resolution, parses the arguments into a command and
 * file paths, and passes start, stop or status to the silent trace controller. Argument errors are
 * printed, logged and followed by the usage text.
 */
using System;
using System.Globalization;
using EirCmd.Tools;
using EirCmd.TraceManager;
using EirLibrary.Tools;
using Log = EirLibrary.Tools.Log;

namespace EirCmd
{
    class Program
    {
        static void Main(string[] args)
        {
            // The handler is attached before HandleParameters is called, so assemblies that method
            // needs can already be resolved through it.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyTools.OnResolveAssembly;

            HandleParameters(args);
        }

        private static void HandleParameters(string[] param)
        {
            try
            {
                var appParamHelper = new ApplicationParamHelper(param);
                // The controller is built only after parsing succeeds, so a bad command line never
                // touches trace state.
                var traceController = new SilenceTraceManagerController(appParamHelper.ConfigFileParam, appParamHelper.ResultFileParam);

                switch (appParamHelper.CommandType)
                {
                    case ApplicationParamHelper.ECommandType.StartCommand:
                        traceController.StartTrace();
                        break;
                    case ApplicationParamHelper.ECommandType.StopCommand:
                        traceController.StopTrace();
                        break;
                    case ApplicationParamHelper.ECommandType.StatusCommand:
                        traceController.PrintStatus();
                        break;
                }
            }
            catch (ApplicationParamException exc)
            {
                // Only argument errors are caught here; any other exception leaves Main.
                Console.WriteLine(exc.Message);
                Log.Instance.Add("Program!HandleParameter", exc);
                PrintCommandLineHelp();
            }
        }

        /// <summary>
        /// This method writes the help about the command line argument usage eir can get.
        /// </summary>
        private static void PrintCommandLineHelp()
        {
            Console.WriteLine(EirLibrary.Localization.Message.Get("userMsgUsage", CultureInfo.GetCultureInfo("en-US")));
        }
    }
}
