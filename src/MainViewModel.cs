/*
 * Decides which IE mode outcome applies to this machine, acts on it and reports it. Evaluate first
 * asks NeedSetup to classify the OS. Only Windows 10/11 go on to query the native wrapper for
 * managed-device, IE mode and site list state, walking a decision tree that assigns a result code
 * from 3 to 10 and its message. One branch writes the registry and another relaunches the tool
 * elevated. A run that finishes without relaunching writes a timestamped log through
 * CreateFileContent and then replaces RichVM, which the window turns into text.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;

namespace SetupEnv
{
    /// <summary>
    /// Exposes the window title and the RichVM result model; RichVM raises PropertyChanged so the
    /// UI refreshes when Evaluate swaps in a new result object.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Every machine query and side effect in this class goes through this interface.
        /// </summary>
        private readonly INativeWrapper _nativeWrapper;

        // メッセージ：Windows 8
        private static readonly string _message1 = $@"この端末は Windows 8 / Windows 8.1 のため、特段の対応は不要です。";
        // メッセージ：Windows 7
        private static readonly string _message2 = $@"この端末は Windows 7 のため、特段の対応は不要です。";
        // メッセージ：Windows 10 && 管理端末 && IE モード構成済み && 共通マージドリスト未構成
        private static readonly string _message3 = "設定が完了しませんでした。\r\nIEモード設定ツールガイド(代理店システム共通)を代理店内のシステム担当者にお渡しください。その際に以下の「結果コード」の番号をあわせてお伝えください。\r\n【結果コード: 3】";
        // メッセージ：Windows 10 && 管理端末 && IE モード構成済み && 共通マージドリスト構成済み
        private static readonly string _message4 = "保険会社共通の設定は完了しました。\r\n続いて、各保険会社の設定を実行ください。";
        // メッセージ：Windows 10 && 管理端末 && IE モード未構成
        private static readonly string _message5 = "設定が完了しませんでした。\r\nIEモード設定ツールガイド(代理店システム共通)を代理店内のシステム担当者にお渡しください。その際に以下の「結果コード」の番号をあわせてお伝えください。\r\n【結果コード: 5】";
        // メッセージ：Windows 10 && 非管理端末 && IE モード構成済み && 共通マージドリスト未構成
        private static readonly string _message6 = "設定が完了しませんでした。\r\nIEモード設定ツールガイド(代理店システム共通)を代理店内のシステム担当者にお渡しください。その際に以下の「結果コード」の番号をあわせてお伝えください。\r\n【結果コード: 6】";
        // メッセージ：Windows 10 && 非管理端末 && IE モード構成済み && 共通マージドリスト構成済み
        private static readonly string _message7 = "保険会社共通の設定は完了しました。\r\n続いて、各保険会社の設定を実行ください。";
        // メッセージ：昇格プロセス起動不可
        private static readonly string _message8 = "設定が完了しませんでした。\r\nIEモード設定ツールガイド(代理店システム共通)を代理店内のシステム担当者にお渡しください。その際に以下の「結果コード」の番号をあわせてお伝えください。\r\n【結果コード: 8】";
        // メッセージ：Windows 10 && 非管理端末 && IE モード未構成 && 共通マージドリスト閲覧不可
        private static readonly string _message9 = "設定が完了しませんでした。\r\nIEモード設定ツールガイド(代理店システム共通)を代理店内のシステム担当者にお渡しください。その際に以下の「結果コード」の番号をあわせてお伝えください。\r\n【結果コード: 9】";
        // メッセージ：Windows 10 && 非管理端末 && IE モード未構成 && 管理者権限で実行中 && 共通マージドリスト閲覧可能
        private static readonly string _message10 = "保険会社共通の設定は完了しました。\r\n続いて、各保険会社の設定を実行ください。";

        public MainViewModel(INativeWrapper nativeWrapper)
        {
            Title = GetVersion();
            _nativeWrapper = nativeWrapper;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when the argument is omitted; RichVM passes
        /// it explicitly anyway.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Title { get; }

        public RichTextViewModel RichVM { get => _richVM; set { _richVM = value; NotifyPropertyChanged(nameof(RichVM)); } }
        /// <summary>
        /// Starts as a RichTextViewModel with its default placeholder message, so the window shows
        /// a waiting text until Evaluate replaces it.
        /// </summary>
        private RichTextViewModel _richVM = new RichTextViewModel();

        /// <summary>
        /// バージョン名を取得する
        /// </summary>
        private string GetVersion()
        {
            var assemblyName = Assembly.GetAssembly(typeof(MainViewModel))!.GetName();
            var version = assemblyName.Version!;
            return $"{assemblyName.Name} v{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// When an elevated copy has been launched, this returns without logging or touching
        /// RichVM, because the wrapper ends this process.
        /// </summary>
        public void Evaluate()
        {
            // ツールの実行ディレクトリ
            var execDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase!).LocalPath)!;

            // Result and Message are filled on the branch taken below; the object is published to
            // RichVM only at the end.
            RichTextViewModel vm = new RichTextViewModel();
            // NeedSetup's out values feed both the condition and, for Windows 7/8, the final
            // message and code.
            Condition condition = new Condition
            {
                NeedSetup = NeedSetup(out var message, out var os, out var result),
                OsAndEdition = os,
            };
            // Windows 7 and 8 (codes 1 and 2) stop here; the other Condition fields keep their
            // defaults and are left out of the log.
            if (!condition.NeedSetup)
            {
                vm.Result = result;
                vm.Message = message;
            }
            else
            {
                // These three checks run for every Windows 10/11 machine; the admin, reachability
                // and elevation checks run only for unmanaged machines without IE mode.
                condition.IsManagedDevice = _nativeWrapper.IsManagedDevice();
                condition.IsIEModeConfigured = _nativeWrapper.IsIEModeConfigured();
                condition.IsCommonMergedListConfigured = _nativeWrapper.IsCommonMergedListConfigured();

                // Managed devices are never changed here: they only get a code, 4 when IE mode and
                // the common list are both set up, 3 if the configured list differs, 5 if IE mode
                // is absent.
                if (condition.IsManagedDevice)
                {
                    if (condition.IsIEModeConfigured)
                    {
                        if (!condition.IsCommonMergedListConfigured)
                        {
                            vm.Result = "3";
                            vm.Message = _message3;
                        }
                        else
                        {
                            vm.Result = "4";
                            vm.Message = _message4;
                        }
                    }
                    else
                    {
                        vm.Result = "5";
                        vm.Message = _message5;
                    }
                }
                else
                {
                    // Unmanaged machines that already have IE mode get 7 or 6 depending on whether
                    // the configured list matches the common one.
                    if (condition.IsIEModeConfigured)
                    {
                        if (!condition.IsCommonMergedListConfigured)
                        {
                            vm.Result = "6";
                            vm.Message = _message6;
                        }
                        else
                        {
                            vm.Result = "7";
                            vm.Message = _message7;
                        }
                    }
                    else
                    {
                        // 管理者権限を有するか判定
                        condition.HasAdminPrivilege = _nativeWrapper.HasAdminPrivilege();

                        // 共通マージドリストにアクセス可能か
                        condition.CanAccessToCommonMergedList = _nativeWrapper.CanAccessToCommonMergedList();

                        // 管理者権限でプロセスが動いているか判定
                        condition.IsElevated = _nativeWrapper.IsElevated();

                        // Only unmanaged machines with no IE mode policy are changed. An
                        // unreachable common list gives 9; otherwise an elevated process writes
                        // the policy (10), and a non-elevated one relaunches itself elevated or
                        // gets 8 when that launch fails. HasAdminPrivilege is recorded for the log
                        // only and does not affect the outcome.
                        if (condition.CanAccessToCommonMergedList)
                        {
                            // 管理者権限でプロセスが動いている
                            if (condition.IsElevated == true)
                            {
                                // IE モードを構成する
                                _nativeWrapper.ConfigureIEMode();
                                // The registry is written before the code is set, so a failing
                                // write throws out of Evaluate and no log is written.
                                vm.Result = "10";
                                vm.Message = _message10;
                            }
                            // 管理者権限でプロセスが動いていない
                            else
                            {
                                // 管理者権限で再起動を試みる
                                //      昇格プロセスを起動不可
                                if (!_nativeWrapper.LaunchElevatedProcess())
                                {
                                    vm.Result = "8";
                                    vm.Message = _message8;
                                }
                                //      メッセージ：昇格プロセスを新たに起動し終了する
                                else
                                {
                                    // Exit ends this process; the return matters only if Exit
                                    // comes back, and it skips the log and the RichVM update.
                                    _nativeWrapper.Exit();
                                    return;
                                }
                            }
                        }
                        else if (!condition.CanAccessToCommonMergedList)
                        {
                            vm.Result = "9";
                            vm.Message = _message9;
                        }
                    }
                }
            }

            var output = CreateFileContent(condition, vm.Result);

            // The log goes next to the executable, one file per run, named from the local time to
            // the second.
            var filename = $"output_{DateTime.Now:yyyyMMddHHmmss}.txt";
            File.WriteAllText(Path.Combine(execDir, filename), output);

            RichVM = vm;
        }

        /// <summary>
        /// Builds the log text: a header with tool version, host, user and local time, then the
        /// result code and only the Condition fields that Evaluate computed on the path taken,
        /// mirroring its branches.
        /// </summary>
        public string CreateFileContent(Condition condition, string result)
        {
            var output =
            $"{GetVersion()}\nホスト名: {_nativeWrapper.GetHostName()}\nユーザー名: {_nativeWrapper.GetUserName()}\n実行日時: {DateTime.Now:yyyy/MM/dd HH:mm}\n\n結果コード: {result}\nOS およびエディション: {condition.OsAndEdition}\nIE11 EoS 対応が必要か: {condition.NeedSetup}\n";
            if (condition.NeedSetup)
            {
                output += $"管理端末か: {condition.IsManagedDevice}\nIE モードが構成済みか: {condition.IsIEModeConfigured}\n共通マージドリストが構成済みか: {condition.IsCommonMergedListConfigured}\n";
                // The admin, reachability and elevation fields are only computed for unmanaged
                // machines without IE mode, so other paths omit them.
                if (!condition.IsManagedDevice)
                {
                    if (!condition.IsIEModeConfigured)
                    {
                        // HasAdminPrivilege is null when the group lookup failed and its line is
                        // then dropped, while a null IsElevated prints as an empty value.
                        if (condition.HasAdminPrivilege.HasValue)
                        {
                            output +=
$"管理者権限を有するユーザーで実行されているか: {condition.HasAdminPrivilege}\n";
                        }
                        output +=
$"共通マージドリストにアクセス可能か: {condition.CanAccessToCommonMergedList}\nツールの実行プロセスが管理者権限を有するか: {condition.IsElevated}\n";
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Classifies by prefix of the OS caption, accepting both "Microsoft Windows …" and bare
        /// "Windows …" forms: Windows 8/8.1 gives code 1 and Windows 7 code 2, both returning false
        /// with a final message; Windows 10/11 returns true with empty message and code, e.g.
        /// "Microsoft Windows 10 Pro". Any other caption throws, which aborts Evaluate before a log
        /// is written.
        /// </summary>
        public bool NeedSetup(out string message, out string osAndEdition, out string result)
        {
            osAndEdition = _nativeWrapper.GetOSWithEdition();

            // Windows 8 / Windows 8.1 判定
            if (osAndEdition.StartsWith("Microsoft Windows 8") || osAndEdition.StartsWith("Windows 8"))
            {
                message = _message1;
                result = "1";
                return false;
            }
            // Windows 7 判定
            else if (osAndEdition.StartsWith("Microsoft Windows 7") || osAndEdition.StartsWith("Windows 7"))
            {
                message = _message2;
                result = "2";
                return false;
            }
            // Windows 10 / Windows 11 判定
            else if (osAndEdition.StartsWith("Microsoft Windows 10") || osAndEdition.StartsWith("Microsoft Windows 11") || osAndEdition.StartsWith("Windows 10") || osAndEdition.StartsWith("Windows 11"))
            {
                message = string.Empty;
                result = string.Empty;
                return true;
            }
            else
            {
                // 想定外の OS。ここに流れ着くことは想定されていない
                throw new InvalidOperationException($"想定外の OS: {osAndEdition}");
            }
        }
    }
}
