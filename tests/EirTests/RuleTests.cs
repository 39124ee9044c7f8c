/*
 * Checks the pieces the jobs rely on without running the whole command. These are argument parsing
 * in ApplicationParamHelper with its ApplicationParamException messages, saving and loading
 * settings through the shared TracePropertiesController instance, the zip naming of
 * TraceResultController, the quote check in the ipconfig and route helpers, and an assembly
 * resolve handler. The remaining tests run the program through EirMachine to check the admin
 * warning, the cleanup after a failed stop and the CabFile rule.
 */
using System;
using System.IO;
using EirCmd.Tools;
using EirLibrary.Model;
using EirLibrary.Tools;
using EirLibrary.Trace;
using Xunit;
using static EirTests.EirMachine;

namespace EirTests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        private readonly EirMachine _machine = new EirMachine();

        [Fact]
        public void ParametersAreParsedWhateverTheirCaseAndAValueMayHoldEquals()
        {
            // Command and key match in any case. The value keeps everything after the first
            // equals, so /tmp/a=b.zip keeps its second equals.
            var start = new ApplicationParamHelper(new[] { "START", "ResultFilePath=/tmp/a=b.zip" });
            Assert.Equal(ApplicationParamHelper.ECommandType.StartCommand, start.CommandType);
            Assert.Equal("/tmp/a=b.zip", start.ResultFileParam);
            // A missing configFilePath is left null.
            Assert.Null(start.ConfigFileParam);

            Assert.Equal(ApplicationParamHelper.ECommandType.StopCommand, new ApplicationParamHelper(new[] { "Stop" }).CommandType);
            Assert.Equal(ApplicationParamHelper.ECommandType.StatusCommand, new ApplicationParamHelper(new[] { "STATUS" }).CommandType);
        }

        [Theory]
        [InlineData("stop", "resultFilePath=a", "userMsgUnknownCommand")]
        [InlineData("start", "resultFilePath=a\0b", "userMsgInvalidResultPath")]
        [InlineData("start", "resultFilePath=a configFilePath=c\0", "userMsgInvalidConfPath")]
        public void BadParametersAreRefused(string command, string parameters, string messageId)
        {
            // Splitting on spaces gives one argument per token, e.g. start, resultFilePath=a and
            // configFilePath=c\0. The \0 makes the path invalid, and stop with a parameter counts
            // as an unknown command.
            var param = (command + " " + parameters).Split(' ');

            var exception = Assert.Throws<ApplicationParamException>(() => new ApplicationParamHelper(param));
            // The expected text is the message formatted with the command alone.
            Assert.Equal(string.Format(Msg(messageId), command), exception.Message);
        }

        [Fact]
        public void SettingsSavedAreLoadedIntoAFreshModel()
        {
            // Only non-default values are set, so each assertion after the load shows that the
            // value went through the file.
            var saved = new MainModel { RunAsAdmin = true, SessionStartType = MainModel.SessionStartEnum.BootAndNow };
            saved.NetworkProp.NetshTrace.IsEnabled = true;
            saved.SystemProp.EventLogs.LogsList.Add("Security");
            // Instance is one shared controller whose MainModel is swapped. Save and load act on
            // whichever model is assigned at the time.
            var controller = TracePropertiesController.Instance;
            var path = _machine.HomeFile("saved.econf");
            controller.MainModel = saved;
            Assert.True(controller.SaveProperties(path));

            var loaded = new MainModel();
            controller.MainModel = loaded;
            Assert.True(controller.LoadProperties(path));

            Assert.True(loaded.RunAsAdmin);
            Assert.Equal(MainModel.SessionStartEnum.BootAndNow, loaded.SessionStartType);
            Assert.True(loaded.NetworkProp.NetshTrace.IsEnabled);
            // IpConfig was never enabled, so it must stay false after the load.
            Assert.False(loaded.NetworkProp.IpConfig.IsEnabled);
            Assert.Equal(new[] { "Security" }, loaded.SystemProp.EventLogs.LogsList);
        }

        /// <summary>
        /// Exposes ZipAndSaveResult to the test, built on an empty MainModel.
        /// </summary>
        private class ZipOnly : TraceResultController
        {
            public ZipOnly() : base(new MainModel()) { }

            public string Zip(string path)
            {
                return ZipAndSaveResult(path);
            }
        }

        /// <summary>
        /// .zip is appended unless the path already ends with it in any case: result becomes
        /// result.zip, result.txt becomes result.txt.zip, and result.ZIP is kept.
        /// </summary>
        [Theory]
        [InlineData("result", "result.zip")]
        [InlineData("result.txt", "result.txt.zip")]
        [InlineData("result.ZIP", "result.ZIP")]
        public void ZipGetsItsExtensionOnlyWhenThePathLacksIt(string given, string written)
        {
            // Called before each zip so the result directory is in place.
            TraceResultController.PrepareResultDirectory();

            Assert.Equal(_machine.HomeFile(written), new ZipOnly().Zip(_machine.HomeFile(given)));
            Assert.True(File.Exists(_machine.HomeFile(written)));
        }

        [Theory]
        [InlineData("ipconfig")]
        [InlineData("route")]
        public void ResultPathsWithAQuoteAreRefusedBeforeCmdRuns(string command)
        {
            Func<string, int> exec = command == "ipconfig" ? (Func<string, int>)Utils.ExecIpConfig : Utils.ExecRoutePrint;
            var path = Environment.GetEnvironmentVariable("PATH");
            // The stubs directory goes first in the colon-separated PATH, so the stub ipconfig and
            // route are found before any other.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs") + ":" + path);
            try
            {
                Assert.Equal(0, exec(_machine.HomeFile("plain.txt")));
                // A path containing a double quote makes the helper return -1, and no file is
                // written.
                Assert.Equal(-1, exec(_machine.HomeFile("quo\"te.txt")));
                // Only plain.txt may exist in home, which shows the quoted path never produced a
                // file.
                Assert.Equal(new[] { _machine.HomeFile("plain.txt") }, Directory.GetFiles(_machine.Home));
            }
            finally
            {
                // PATH is restored even when an assertion fails, because it is process-wide.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void AllEventLogsNeedRunAsAdmin()
        {
            // EventLogs with RetrieveAllEnabled and no RunAsAdmin must raise the admin warning.
            // Psr is enabled as well.
            var settings = _machine.WriteSettings("<SystemProp><Psr><IsEnabled>true</IsEnabled></Psr><EventLogs><IsEnabled>true</IsEnabled><RetrieveAllEnabled>true</RetrieveAllEnabled></EventLogs></SystemProp>");

            Assert.Contains(Msg("warningMsgShouldRunAsAdmin"), _machine.Run("start resultFilePath=" + _machine.HomeFile("result") + " configFilePath=" + settings));
        }

        [Fact]
        public void AFailedStopLeavesTheMachineIdle()
        {
            _machine.Run("start resultFilePath=" + _machine.HomeFile("result"));
            // Deleting the trace state file makes the stop fail.
            File.Delete(SrTraceStateFile);

            Assert.Contains(Msg("userMsgStopError"), _machine.Run("stop"));
            // After a failed stop, Running must be reset to "0", and the flag file and session
            // configuration must be removed.
            Assert.Equal("0", _machine.Registry(EirKey)["Running"]);
            Assert.False(File.Exists(FlagFile));
            Assert.False(File.Exists(Path.Combine(DataDir, "EirCurrentSessionConf.econf")));
        }

        [Fact]
        public void WithoutTheCabFileTheNetworkTraceIsLeftOut()
        {
            var settings = _machine.WriteSettings("<RunAsAdmin>true</RunAsAdmin><NetworkProp><NetshTrace><IsEnabled>true</IsEnabled></NetshTrace></NetworkProp>");
            _machine.Run("start resultFilePath=" + _machine.HomeFile("result") + " configFilePath=" + settings);
            _machine.Run("stop");

            Assert.DoesNotContain("Windows/network.etl", ZipEntries(_machine.HomeFile("result.zip")));
        }

        [Fact]
        public void AnAssemblyNamedWithoutACultureIsLeftToTheNormalLoad()
        {
            // A name without a culture makes the handler return null, so the runtime goes on with
            // its normal load.
            Assert.Null(AssemblyTools.OnResolveAssembly(null, new ResolveEventArgs("Missing")));
        }
    }
}
