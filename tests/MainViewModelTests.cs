/*
 * Tests for MainViewModel that swap the native layer for a fake. The fake's public fields choose
 * each answer, and its counters record configure, launch and exit calls. Each test builds a view
 * model and calls Evaluate or CreateFileContent. It then checks the result code, the message, the
 * counters and the output_*.txt reports written beside the test assembly. Reports are deleted
 * before and after every test so that exactly one report can be expected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// Tests that write report files or the registry must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetupEnv.Tests
{
    /// <summary>
    /// Returns fixed answers taken from public fields, so one object initializer describes a whole
    /// machine state.
    /// </summary>
    public class FakeNativeWrapper : INativeWrapper
    {
        public string OS = "Microsoft Windows 10 Pro";
        public bool Managed, IEMode, ListConfigured, CanAccess, Launched;
        /// <summary>
        /// Nullable so a test can report an unknown privilege or elevation state as null.
        /// </summary>
        public bool? Admin, Elevated;
        /// <summary>
        /// These count calls with side effects, so tests can check that a path configured,
        /// relaunched or exited exactly as often as expected.
        /// </summary>
        public int ConfigureCalls, LaunchCalls, ExitCalls;

        public string GetOSWithEdition() => OS;
        public bool? HasAdminPrivilege() => Admin;
        public bool LaunchElevatedProcess() { LaunchCalls++; return Launched; }
        public bool CanAccessToCommonMergedList() => CanAccess;
        public bool IsCommonMergedListConfigured() => ListConfigured;
        public bool IsIEModeConfigured() => IEMode;
        public void ConfigureIEMode() => ConfigureCalls++;
        public bool IsManagedDevice() => Managed;
        public string GetHostName() => "host1";
        public string GetUserName() => "user1";
        public bool? IsElevated() => Elevated;
        public void Exit() => ExitCalls++;
    }

    public class MainViewModelTests : IDisposable
    {
        /// <summary>
        /// The shared message fragment for codes 4, 7 and 10, the rows where setup ends complete.
        /// </summary>
        private const string Done = "保険会社共通の設定は完了しました。";

        // SetupEnv.exe is copied beside the test assembly, so its reports land here.
        private static string[] Reports() => Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "output_*.txt");

        /// <summary>
        /// Runs the cleanup up front too, so reports left by an interrupted earlier run cannot
        /// break the single-report assertions.
        /// </summary>
        public MainViewModelTests() => Dispose();

        public void Dispose()
        {
            foreach (var report in Reports())
            {
                File.Delete(report);
            }
        }

        [Fact]
        public void Start_ShowsTitleAndPlaceholder_ThenTheResult()
        {
            // The title and placeholder are checked before Evaluate; Windows 7 then gives code 2.
            var vm = new MainViewModel(new FakeNativeWrapper { OS = "Microsoft Windows 7 Professional" });
            Assert.Equal("SetupEnv v1.0.0", vm.Title);
            Assert.Equal("結果取得中…(自動で再実行する場合があります)", vm.RichVM.Message);

            var changed = new List<string>();
            vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            vm.Evaluate();

            // The list must contain exactly one name, so a second raise or any other changed
            // property fails the test.
            Assert.Equal(new[] { nameof(MainViewModel.RichVM) }, changed);
            Assert.Equal("2", vm.RichVM.Result);
        }

        /// <summary>
        /// Columns are os, managed, ieMode, listConfigured, canAccess, elevated, then the expected
        /// code and message fragment. For example, unmanaged Windows 10 with nothing configured, an
        /// accessible list and unknown elevation expects code 8.
        /// </summary>
        [Theory]
        [InlineData("Microsoft Windows 8.1 Pro", false, false, false, false, null, "1", "Windows 8 / Windows 8.1 のため")]
        [InlineData("Windows 7 Professional", false, false, false, false, null, "2", "Windows 7 のため")]
        [InlineData("Microsoft Windows 10 Pro", true, true, false, true, true, "3", "【結果コード: 3】")]
        [InlineData("Microsoft Windows 10 Pro", true, true, true, true, true, "4", Done)]
        [InlineData("Microsoft Windows 11 Pro", true, false, true, true, true, "5", "【結果コード: 5】")]
        [InlineData("Microsoft Windows 10 Pro", false, true, false, true, true, "6", "【結果コード: 6】")]
        [InlineData("Windows 10 Pro", false, true, true, true, true, "7", Done)]
        [InlineData("Microsoft Windows 10 Pro", false, false, false, true, null, "8", "【結果コード: 8】")]
        [InlineData("Microsoft Windows 10 Pro", false, false, false, false, true, "9", "【結果コード: 9】")]
        [InlineData("Windows 11 Pro", false, false, false, true, true, "10", Done)]
        public void Evaluate_ShowsAndReportsTheResultCode(string os, bool managed, bool ieMode, bool listConfigured, bool canAccess, bool? elevated, string code, string message)
        {
            var native = new FakeNativeWrapper { OS = os, Managed = managed, IEMode = ieMode, ListConfigured = listConfigured, CanAccess = canAccess, Elevated = elevated };
            var vm = new MainViewModel(native);

            vm.Evaluate();

            Assert.Equal(code, vm.RichVM.Result);
            Assert.Contains(message, vm.RichVM.Message);
            // Only the code 10 row configures IE mode, and only code 8 tries a relaunch. Launched
            // defaults to false, so that relaunch fails and evaluation still goes on to write a
            // report.
            Assert.Equal(code == "10" ? 1 : 0, native.ConfigureCalls);
            Assert.Equal(code == "8" ? 1 : 0, native.LaunchCalls);
            Assert.Equal(0, native.ExitCalls);
            var report = Assert.Single(Reports());
            // Fourteen digits follow output_ in the file name.
            Assert.Matches(@"output_\d{14}\.txt$", report);
            // The report puts a blank line before the result code, then the OS line.
            Assert.Contains($"\n\n結果コード: {code}\nOS およびエディション: {os}\n", File.ReadAllText(report));
        }

        [Fact]
        public void Evaluate_RelaunchedElevated_ExitsWithoutReport()
        {
            // Windows 10 by default, unmanaged, with an accessible list and not elevated. Launched
            // is true, so the relaunch succeeds.
            var native = new FakeNativeWrapper { CanAccess = true, Elevated = false, Launched = true };
            var vm = new MainViewModel(native);
            var placeholder = vm.RichVM;

            vm.Evaluate();

            Assert.Equal(1, native.LaunchCalls);
            Assert.Equal(1, native.ExitCalls);
            Assert.Equal(0, native.ConfigureCalls);
            // Same reference: the placeholder RichVM is never replaced when the process exits for
            // the elevated copy.
            Assert.Same(placeholder, vm.RichVM);
            Assert.Empty(Reports());
        }

        [Fact]
        public void Evaluate_UnknownOS_ThrowsAndWritesNoReport()
        {
            // Vista matches no known OS branch, so Evaluate throws before any report is written.
            var vm = new MainViewModel(new FakeNativeWrapper { OS = "Microsoft Windows Vista Business" });

            Assert.Throws<InvalidOperationException>(() => vm.Evaluate());
            Assert.Empty(Reports());
        }

        [Fact]
        public void CreateFileContent_ListsOnlyTheFieldsThePathSet()
        {
            var vm = new MainViewModel(new FakeNativeWrapper());

            // Only OsAndEdition is set, and the Windows 7 path lists the OS and the setup-needed
            // flag and nothing more.
            var windows7 = vm.CreateFileContent(new Condition { OsAndEdition = "Windows 7 Professional" }, "2");
            Assert.StartsWith("SetupEnv v1.0.0\nホスト名: host1\nユーザー名: user1\n実行日時: ", windows7);
            Assert.EndsWith("\n\n結果コード: 2\nOS およびエディション: Windows 7 Professional\nIE11 EoS 対応が必要か: False\n", windows7);

            var managed = vm.CreateFileContent(new Condition { NeedSetup = true, IsManagedDevice = true }, "5");
            Assert.EndsWith("IE11 EoS 対応が必要か: True\n管理端末か: True\nIE モードが構成済みか: False\n共通マージドリストが構成済みか: False\n", managed);

            var adminUnknown = vm.CreateFileContent(new Condition { NeedSetup = true }, "9");
            // HasAdminPrivilege unset leaves out the administrator-user line, and a null
            // IsElevated prints nothing after its colon.
            Assert.EndsWith("共通マージドリストが構成済みか: False\n共通マージドリストにアクセス可能か: False\nツールの実行プロセスが管理者権限を有するか: \n", adminUnknown);

            var admin = vm.CreateFileContent(new Condition { NeedSetup = true, HasAdminPrivilege = true, CanAccessToCommonMergedList = true, IsElevated = true }, "10");
            // With HasAdminPrivilege set, its line sits between the list-configured line and the
            // list-access line.
            Assert.EndsWith("共通マージドリストが構成済みか: False\n管理者権限を有するユーザーで実行されているか: True\n共通マージドリストにアクセス可能か: True\nツールの実行プロセスが管理者権限を有するか: True\n", admin);
        }
    }
}
