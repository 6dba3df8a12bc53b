namespace SetupEnv
{
    /// <summary>
    /// Snapshot of one run's checks, written to the report. Fields after NeedSetup are set only
    /// when NeedSetup is true. The nullable flags stay null when their lookup failed or was never
    /// reached.
    /// </summary>
    public class Condition
    {
        /// <summary>
        /// OS およびエディション
        /// </summary>
        public string? OsAndEdition { get; set; }

        /// <summary>
        /// IE11 EoS 対応が必要か
        /// </summary>
        public bool NeedSetup { get; set; }

        /// <summary>
        /// 管理端末か
        /// </summary>
        public bool IsManagedDevice { get; set; }

        /// <summary>
        /// IE モードが構成済みか
        /// </summary>
        public bool IsIEModeConfigured { get; set; }

        /// <summary>
        /// 共通マージドリストが構成済みか
        /// </summary>
        public bool IsCommonMergedListConfigured { get; set; }

        /// <summary>
        /// 管理者権限を有するユーザーで実行されているか
        /// </summary>
        public bool? HasAdminPrivilege { get; set; }

        /// <summary>
        /// 共通マージドリストにアクセス可能か
        /// </summary>
        public bool CanAccessToCommonMergedList { get; set; }

        /// <summary>
        /// ツールの実行プロセスが管理者権限を有するか
        /// </summary>
        public bool? IsElevated { get; set; }
    }
}
