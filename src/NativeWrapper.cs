/*
 * Implements the machine queries and side effects the view model relies on: WMI and the registry
 * for the OS name, the local Administrators group and the process token for rights, Edge policy
 * registry values for IE mode state, an HTTP GET to test whether the common site list is
 * reachable, domain and cloud-join checks for device management, and a runas shell launch to
 * restart elevated. The common site list location comes from the CommonMergedList app setting with
 * a built-in fallback, and that one string is fetched, compared with the configured policy and
 * written as the policy.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Windows;

namespace SetupEnv
{
    /// <summary>
    /// A null from the nullable methods means the answer could not be determined.
    /// </summary>
    public interface INativeWrapper
    {
        /// <summary>
        /// OS およびエディションを取得する
        /// </summary>
        string GetOSWithEdition();

        /// <summary>
        /// 管理者権限を有するユーザーで実行されているかを判定する
        /// </summary>
        bool? HasAdminPrivilege();

        /// <summary>
        /// 管理者権限付きでツールを実行する
        /// </summary>
        /// <returns>成功した場合は true を返す</returns>
        bool LaunchElevatedProcess();

        /// <summary>
        /// 共通マージドリストにアクセス可能かを判定する
        /// </summary>
        bool CanAccessToCommonMergedList();

        /// <summary>
        /// 共通マージドリストが構成済みかを判定する
        /// </summary>
        bool IsCommonMergedListConfigured();

        /// <summary>
        /// IE モードが構成済みかを判定する
        /// </summary>
        bool IsIEModeConfigured();

        /// <summary>
        /// IE モードを構成する
        /// </summary>
        void ConfigureIEMode();

        /// <summary>
        /// 管理端末か判定する
        /// </summary>
        bool IsManagedDevice();

        /// <summary>
        /// ホスト名を取得する
        /// </summary>
        string GetHostName();

        /// <summary>
        /// ユーザー名を取得する
        /// </summary>
        string GetUserName();

        /// <summary>
        /// ツールの実行プロセスが管理者権限を有するかを判定する
        /// </summary>
        bool? IsElevated();

        /// <summary>
        /// プロセスを終了する
        /// </summary>
        void Exit();
    }

    public class NativeWrapper : INativeWrapper
    {
        /// <summary>
        /// Read once per process; the same value is fetched, compared with the configured policy
        /// and written by ConfigureIEMode, so changing the setting affects all three.
        /// </summary>
        private static readonly string _commonMergedList = System.Configuration.ConfigurationManager.AppSettings["CommonMergedList"] ?? "https://sitelist-host.example/sitelist/honban/autoDownload/sitelist.xml";

        /// <summary>
        /// Prefers the WMI Caption; if the query fails in any way it falls back to the registry
        /// ProductName (e.g. "Windows 10 Pro"), and throws when that value is absent too.
        /// </summary>
        public string GetOSWithEdition()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                {
                    var osInfo = searcher.Get().Cast<ManagementObject>().First(); // シングルトンのため、First()で取得
                    return osInfo.Properties["Caption"].Value.ToString()!;
                }
            }
            catch (Exception)
            {
                return GetProductNameFromRegistry();
            }

            string GetProductNameFromRegistry()
            {
                var productName = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null);
                if (productName is null)
                {
                    throw new InvalidOperationException(@"Failed to get HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProductName");
                }
                return productName.ToString()!;
            }
        }

        /// <summary>
        /// Returns whether the current user is in the local Administrators group, or null if any
        /// step of the lookup throws. Membership is not elevation; Evaluate checks that separately
        /// with IsElevated.
        /// </summary>
        public bool? HasAdminPrivilege()
        {
            // https://stackoverflow.com/a/22004954 より

            bool? hasAdminPriv = null;

            try
            {
                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Machine))
                using (GroupPrincipal administrators = GroupPrincipal.FindByIdentity(principalContext, @"Administrators"))
                {
                    hasAdminPriv = UserPrincipal.Current.IsMemberOf(administrators);
                }
            }
            catch (Exception)
            {
            }

            return hasAdminPriv;
        }

        /// <summary>
        /// Starts a new instance of this executable through the shell with the runas verb, which
        /// raises the UAC prompt; returns true once it starts, false on Win32Exception, and never
        /// waits for it.
        /// </summary>
        public bool LaunchElevatedProcess()
        {
            Assembly assembly = Assembly.GetAssembly(typeof(App))!;
            using (Process process = new Process())
            {
                process.StartInfo.FileName = assembly.Location;
                process.StartInfo.Verb = "runas";
                process.StartInfo.UseShellExecute = true;
                try
                {
                    process.Start();
                    return true;
                }
                // UAC で「いいえ」を選択された場合
                catch (Win32Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True only for a success status code from a GET of the common site list; any exception,
        /// such as a DNS, TLS or timeout failure, yields false. The call blocks until the response
        /// or the failure arrives.
        /// </summary>
        public bool CanAccessToCommonMergedList()
        {
            try
            {
                using HttpClient httpClient = new HttpClient();
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var resTask = httpClient.GetAsync(_commonMergedList);
                resTask.Wait();
                using HttpResponseMessage response = resTask.Result;
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// True only when the machine-wide site list policy equals the common list, ignoring case
        /// and trailing slashes or backslashes, so "x/" matches "x". The per-user policy isn't
        /// consulted, and a missing value becomes null and compares unequal.
        /// </summary>
        public bool IsCommonMergedListConfigured()
        {
            // 参考：手動で GPO を実装する - https://learn.microsoft.com/ja-jp/deployedge/edge-ie-mode-policies#edge-regkeys

            var ieIntegrationSiteListPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge", "InternetExplorerIntegrationSiteList", null)?.ToString();
            string configuredPath = RemoveTrailingSlash(ieIntegrationSiteListPath);

            return RemoveTrailingSlash(_commonMergedList).Equals(configuredPath, StringComparison.OrdinalIgnoreCase);

            string RemoveTrailingSlash(string directoryPath)
            {
                return directoryPath?.TrimEnd('/', '\\');
            }
        }

        /// <summary>
        /// IE mode counts as configured when any of six values exists, level, site list or cloud
        /// site list, under either the user or the machine policy key; only their presence is
        /// checked.
        /// </summary>
        public bool IsIEModeConfigured()
        {
            var ieIntegrationLevelUser = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Policies\Microsoft\Edge", "InternetExplorerIntegrationLevel", null);
            var ieIntegrationLevelMachine = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge", "InternetExplorerIntegrationLevel", null);
            var ieIntegrationSiteListUser = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Policies\Microsoft\Edge", "InternetExplorerIntegrationSiteList", null);
            var ieIntegrationSiteListMachine = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge", "InternetExplorerIntegrationSiteList", null);
            var ieIntegrationCloudSiteListUser = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Policies\Microsoft\Edge", "InternetExplorerIntegrationCloudSiteList", null);
            var ieIntegrationCloudSiteListMachine = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge", "InternetExplorerIntegrationCloudSiteList", null);

            return ieIntegrationLevelMachine != null || ieIntegrationLevelUser != null || ieIntegrationSiteListMachine != null || ieIntegrationSiteListUser != null || ieIntegrationCloudSiteListMachine != null || ieIntegrationCloudSiteListUser != null;
        }

        /// <summary>
        /// Sets integration level 1 and the common list as the machine site list; Evaluate calls
        /// this only when IsElevated is true, since HKLM policy writes otherwise fail.
        /// </summary>
        public void ConfigureIEMode()
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge", "InternetExplorerIntegrationLevel", 1, RegistryValueKind.DWord);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge", "InternetExplorerIntegrationSiteList", _commonMergedList, RegistryValueKind.String);
        }

        /// <summary>
        /// Treats the device as managed if it belongs to an Active Directory domain or has a
        /// TenantInfo subkey under the CloudDomainJoin key.
        /// </summary>
        public bool IsManagedDevice()
        {
            if (IsDomainUser())
            {
                return true;
            }

            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin"))
            {
                if (key == null)
                {
                    return false;
                }
                return key.GetSubKeyNames().Contains("TenantInfo");
            }
        }

        /// <summary>
        /// An authentication failure while reaching the domain still means the computer is joined,
        /// so it returns true; a not-found error means no domain. Other exceptions reach
        /// IsManagedDevice's caller.
        /// </summary>
        private bool IsDomainUser()
        {
            try
            {
                var domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                return domain != null;
            }
            catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
            {
                return false;
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                return true;
            }
        }

        public string GetHostName()
        {
            return Dns.GetHostName();
        }

        public string GetUserName()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// True when the token's owner SID is the built-in Administrators group, as in an elevated
        /// administrator token; null only when the token has no owner.
        /// </summary>
        public bool? IsElevated()
        {
            // https://stackoverflow.com/a/69154183 より

            return WindowsIdentity.GetCurrent()
                                  .Owner?
                                  .IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
        }

        /// <summary>
        /// Exit code 0 ends this instance after Evaluate has launched the elevated copy.
        /// </summary>
        public void Exit()
        {
            Environment.Exit(0);
        }
    }
}
