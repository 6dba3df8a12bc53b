/*
 * Tests for the real NativeWrapper against the registry and a local HTTP listener. The constructor
 * and Dispose clear three Edge policy values from both machine and user hives, so each test starts
 * with no IE mode policy. The tests cover writing the policies, which hive each check reads, the
 * OS name fallback, and site list reachability by HTTP status.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace SetupEnv.Tests
{
    // Runs against Mono's file-backed registry, where WMI is not available.
    public class NativeWrapperTests : IDisposable
    {
        /// <summary>
        /// The Edge policy key that ConfigureIEMode writes to and both policy checks read.
        /// </summary>
        private const string EdgeKey = @"SOFTWARE\Policies\Microsoft\Edge";
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        // The CommonMergedList appSetting of the test project's App.config.
        private const string ListUrl = "http://127.0.0.1:18731/sitelist/sitelist.xml";

        private readonly NativeWrapper _native = new NativeWrapper();

        public NativeWrapperTests() => Dispose();

        public void Dispose()
        {
            // Both hives are cleared because one test writes the site list under the current user.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (var key = hive.OpenSubKey(EdgeKey, true))
                {
                    foreach (var name in new[] { "InternetExplorerIntegrationLevel", "InternetExplorerIntegrationSiteList", "InternetExplorerIntegrationCloudSiteList" })
                    {
                        // The key may not exist yet, and passing false makes a missing value no
                        // error.
                        key?.DeleteValue(name, false);
                    }
                }
            }
        }

        [Fact]
        public void ConfigureIEMode_WritesBothPolicies_SoBothChecksPass()
        {
            Assert.False(_native.IsIEModeConfigured());
            Assert.False(_native.IsCommonMergedListConfigured());

            _native.ConfigureIEMode();

            // After configuring, the machine hive must hold level 1 as a DWord and the list URL as
            // the site list.
            using (var key = Registry.LocalMachine.OpenSubKey(EdgeKey)!)
            {
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("InternetExplorerIntegrationLevel"));
                Assert.Equal(1, key.GetValue("InternetExplorerIntegrationLevel"));
                Assert.Equal(ListUrl, key.GetValue("InternetExplorerIntegrationSiteList"));
            }
            Assert.True(_native.IsIEModeConfigured());
            Assert.True(_native.IsCommonMergedListConfigured());
        }

        [Fact]
        public void PolicyChecks_CountEitherHive_ButCompareOnlyTheMachineList()
        {
            // A site list in the user hive alone counts as IE mode, but the common list check
            // reads only the machine hive.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + EdgeKey, "InternetExplorerIntegrationSiteList", ListUrl);
            Assert.True(_native.IsIEModeConfigured());
            Assert.False(_native.IsCommonMergedListConfigured());

            // Upper case plus a trailing slash still matches, so the comparison ignores both.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + EdgeKey, "InternetExplorerIntegrationSiteList", ListUrl.ToUpperInvariant() + "/");
            Assert.True(_native.IsCommonMergedListConfigured());

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + EdgeKey, "InternetExplorerIntegrationSiteList", "http://127.0.0.1:18731/other/sitelist.xml");
            Assert.False(_native.IsCommonMergedListConfigured());
        }

        [Fact]
        public void GetOSWithEdition_FallsBackToProductName_ElseThrows()
        {
            // WMI is unavailable here, so the result comes from ProductName. The finally block
            // removes the value even when the assertion fails; otherwise it would leak into later
            // runs and hide the throw below.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + CurrentVersionKey, "ProductName", "Windows 10 Pro");
            try
            {
                Assert.Equal("Windows 10 Pro", _native.GetOSWithEdition());
            }
            finally
            {
                using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey, true)!)
                {
                    key.DeleteValue("ProductName");
                }
            }

            Assert.Throws<InvalidOperationException>(() => _native.GetOSWithEdition());
        }

        [Fact]
        public async Task CanAccessToCommonMergedList_IsTrueOnlyFor2xx()
        {
            // A refused connection gives false rather than an exception.
            Assert.False(_native.CanAccessToCommonMergedList()); // nothing listens yet

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:18731/");
                listener.Start();
                // Status 200 must give true and 404 false, each served by the same listener.
                foreach (var (status, expected) in new[] { (200, true), (404, false) })
                {
                    // GetContext blocks until a request arrives, so it is served on a background
                    // task while the synchronous check runs here.
                    var served = Task.Run(() =>
                    {
                        var context = listener.GetContext();
                        // Any other path gets 500, so requesting the wrong URL makes the 200 row
                        // fail.
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/sitelist/sitelist.xml" ? status : 500;
                        context.Response.Close();
                    });
                    Assert.Equal(expected, _native.CanAccessToCommonMergedList());
                    // The list URL must really have been requested; a missing request fails instead of hanging.
                    Assert.Same(served, await Task.WhenAny(served, Task.Delay(TimeSpan.FromSeconds(10))));
                }
            }
        }
    }
}
