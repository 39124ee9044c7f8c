/*
 * Runs the command-line program end to end through EirMachine, with a fresh machine for each test
 * because xUnit builds a new class instance per test. Each test checks what a command prints, the
 * files and registry values it leaves, and the entries of the zip it writes. Settings are XML
 * fragments written by WriteSettings and passed as configFilePath, so a test enables only the
 * collectors it examines. Start and stop share state across separate runs through the flag file,
 * the Running registry value and the session configuration in DataDir, and later status output
 * follows them.
 */
using System.IO;
using Xunit;
using static EirTests.EirMachine;

namespace EirTests
{
    /// <summary>
    /// One test a job of Eir, run as a user runs it: EirCmd.exe through stubs/eir.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Enables only ipconfig and MSinfo32, which the test below expects to finish within start
        /// itself, so the zip exists without a stop.
        /// </summary>
        private const string NothingOverTime = "<NetworkProp><IpConfig><IsEnabled>true</IsEnabled></IpConfig></NetworkProp><SystemProp><MSinfo32><IsEnabled>true</IsEnabled></MSinfo32></SystemProp>";
        private const string Psr = "<SystemProp><Psr><IsEnabled>true</IsEnabled></Psr></SystemProp>";
        /// <summary>
        /// NetshTrace is paired with CabFile because without CabFile network.etl is left out of the
        /// zip, as RuleTests checks.
        /// </summary>
        private const string Netsh = "<NetworkProp><NetshTrace><IsEnabled>true</IsEnabled></NetshTrace><CabFile><IsEnabled>true</IsEnabled></CabFile></NetworkProp>";
        /// <summary>
        /// SessionStartType Boot defers the start to a RunOnce entry instead of starting the
        /// session now.
        /// </summary>
        private const string Boot = "<SessionStartType>Boot</SessionStartType><ProductProp><TraceSystem><IsEnabled>true</IsEnabled></TraceSystem></ProductProp>";

        private readonly EirMachine _machine = new EirMachine();

        /// <summary>
        /// The result path has no extension, and the program appends .zip, so tests read Result +
        /// ".zip".
        /// </summary>
        private string Result
        {
            get { return _machine.HomeFile("result"); }
        }

        [Fact]
        public void StatusOnAnIdleMachineSaysNoSessionRuns()
        {
            Assert.Equal(Msg("sessionStateDefault"), _machine.Run("status").Trim());
        }

        [Fact]
        public void StartWithDefaultSettingsStartsTheProductTraceAndMarksTheSessionRunning()
        {
            // No configFilePath is given, so the default settings apply.
            _machine.Run("start resultFilePath=" + Result);

            Assert.True(File.Exists(SrTraceStateFile));
            Assert.Equal("1", _machine.Registry(EirKey)["Running"]);
            Assert.True(File.Exists(FlagFile));
            Assert.True(File.Exists(Path.Combine(DataDir, "EirCurrentSessionConf.econf")));
            Assert.Contains(Msg("sessionStateRunning"), _machine.Run("status"));
        }

        [Fact]
        public void StopZipsTheResultsAndLeavesTheMachineIdle()
        {
            _machine.Run("start resultFilePath=" + Result);
            _machine.Run("stop");

            // Entry names use forward slashes and the Windows/ and Product/ folder prefixes,
            // besides EirLog.txt at the root.
            var entries = ZipEntries(Result + ".zip");
            foreach (var entry in new[] { "EirLog.txt", "Windows/ipconfig.txt", "Windows/routes.txt", "Windows/MSinfo32.nfo", "Product/log/SRService.log" })
            {
                Assert.Contains(entry, entries);
            }
            Assert.Contains(Msg("sessionStateDefault"), _machine.Run("status"));
        }

        [Fact]
        public void StartWithNothingThatRecordsOverTimeZipsAtOnce()
        {
            // There is no stop here, yet the zip must already exist and status must report idle.
            _machine.Run("start resultFilePath=" + Result + " configFilePath=" + _machine.WriteSettings(NothingOverTime));

            Assert.Contains("Windows/MSinfo32.nfo", ZipEntries(Result + ".zip"));
            Assert.Contains(Msg("sessionStateDefault"), _machine.Run("status"));
        }

        [Fact]
        public void PsrRecordsFromStartToStop()
        {
            _machine.Run("start resultFilePath=" + Result + " configFilePath=" + _machine.WriteSettings(Psr));
            _machine.Run("stop");

            Assert.Contains("Windows/psr.zip", ZipEntries(Result + ".zip"));
        }

        [Fact]
        public void NetshTraceNeedsRunAsAdminAndRecordsFromStartToStop()
        {
            // The first start lacks RunAsAdmin and must print the admin warning. The second start
            // repeats it with RunAsAdmin set at the top level of the settings.
            var output = _machine.Run("start resultFilePath=" + Result + " configFilePath=" + _machine.WriteSettings(Netsh));
            Assert.Contains(Msg("warningMsgShouldRunAsAdmin"), output);

            _machine.Run("start resultFilePath=" + Result + " configFilePath=" + _machine.WriteSettings("<RunAsAdmin>true</RunAsAdmin>" + Netsh));
            _machine.Run("stop");

            var entries = ZipEntries(Result + ".zip");
            Assert.Contains("Windows/network.etl", entries);
            Assert.Contains("Windows/network.cab", entries);
        }

        [Fact]
        public void BootStartWritesTheRunOnceEntryAndStopCancelsIt()
        {
            var settings = _machine.WriteSettings(Boot);

            Assert.Contains(Msg("userMsgWillStartAtBoot"), _machine.Run("start resultFilePath=" + Result + " configFilePath=" + settings));
            // The RunOnce value is the exe path followed by start with both paths quoted, for
            // example ExePath + start resultFilePath="…/result" configFilePath="…".
            Assert.Equal(string.Format("{0} start resultFilePath=\"{1}\" configFilePath=\"{2}\"", ExePath, Result, settings), _machine.Registry(RunOnceKey)["Eir"]);
            Assert.Contains(Msg("userMsgWillStartAtBoot"), _machine.Run("status"));

            // Stop cancels the pending boot start and must delete the RunOnce value.
            Assert.Contains(Msg("userMsgWillStartAtBootCanceled"), _machine.Run("stop"));
            Assert.False(_machine.Registry(RunOnceKey).ContainsKey("Eir"));
            Assert.Contains(Msg("sessionStateDefault"), _machine.Run("status"));
        }

        [Fact]
        public void TheRunOnceEntryRunAtLogonStartsTheSession()
        {
            _machine.Run("start resultFilePath=" + Result + " configFilePath=" + _machine.WriteSettings(Boot));
            var entry = _machine.Registry(RunOnceKey)["Eir"];
            // The entry is removed before it is run, as the system does with RunOnce values.
            _machine.RemoveRunOnceEntry();

            // Cutting off ExePath leaves the start command with its quoted paths, which Run takes
            // as the arguments.
            _machine.Run(entry.Substring(ExePath.Length));

            Assert.Contains(Msg("sessionStateRunning"), _machine.Run("status"));
        }

        [Fact]
        public void GuardsAgainstASecondStartAStopOfNothingAndAnotherUsersSession()
        {
            // Stop with no session running prints the default state rather than an error.
            Assert.Contains(Msg("sessionStateDefault"), _machine.Run("stop"));

            _machine.Run("start resultFilePath=" + Result);
            Assert.Contains(Msg("userMsgSessionAlreadyRunning"), _machine.Run("start resultFilePath=" + Result));

            // Status is run with a second argument, a file under home named other-user, and must
            // report the session as running in another session.
            Assert.Contains(Msg("sessionStateRunningInOtherSession"), _machine.Run("status", _machine.HomeFile("other-user")));
        }

        [Theory]
        [InlineData("", "userMsgCommandMissing")]
        [InlineData("go", "userMsgUnknownCommand")]
        [InlineData("start", "userMsgResultPathMissing")]
        [InlineData("start configFilePath=c.econf", "userMsgResultPathMissing")]
        [InlineData("start resultFilePath=a ResultFilePath=b", "userMsgDuplicateParam")]
        public void WrongArgumentsPrintTheirMessageAndTheUsage(string arguments, string messageId)
        {
            var output = _machine.Run(arguments);

            // Each message is a format string, and the raw arguments fill its {0}; for the empty
            // case that is an empty string.
            Assert.Contains(string.Format(Msg(messageId), arguments), output);
            Assert.Contains(Msg("userMsgUsage"), output);
        }

        [Fact]
        public void SettingsThatCantBeParsedStartNothing()
        {
            var settings = _machine.HomeFile("broken.econf");
            // A lone opening tag is XML that cannot be parsed.
            File.WriteAllText(settings, "<MainModel>");

            Assert.Contains(Msg("msgBoxPropLoadFail"), _machine.Run("start resultFilePath=" + Result + " configFilePath=" + settings));
            // Nothing may start: there must be no flag file and no zip.
            Assert.False(File.Exists(FlagFile));
            Assert.False(File.Exists(Result + ".zip"));
        }
    }
}
