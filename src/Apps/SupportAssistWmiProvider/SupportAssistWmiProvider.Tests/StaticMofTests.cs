/*
 * Tests StaticMof as Unity builds it, against a WMI repository in a new temporary folder that
 * WMI_REPOSITORY points to, so every test starts with no namespaces. Most tests compile
 * SupportAssist.mof themselves; the CheckAndRestoreWmi tests leave that to the method. Each test
 * then sets values on TestDataAccess and TestAppSettings, calls publishing methods and reads
 * instances back with ManagementObjectSearcher. Values come back as one object array per instance
 * in property order, with times compared as DMTF text. xUnit creates a new instance per test and
 * calls Dispose afterwards, so no repository outlives its test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using Torritix.Services.SupportAssist.ApplicationSettings;
using Torritix.Services.SupportAssist.DataAccessLayer;
using Torritix.Services.SupportAssist.DomainModel;
using Unity;
using Xunit;
using static Torritix.Services.SupportAssist.UtilityFiles.Constants;

namespace Torritix.Services.SupportAssist.SupportAssistWmiProvider.Tests
{
    /// <summary>
    /// StaticMof resolved from Unity as the service does it, each test on a fresh WMI repository.
    /// </summary>
    public class StaticMofTests : IDisposable
    {
        /// <summary>
        /// A fresh, empty folder for each test instance, so no test sees another's WMI data.
        /// </summary>
        private readonly string _repository = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Registered below as instances, so every StaticMof call reads whatever the test has set
        /// on these objects by then.
        /// </summary>
        private readonly TestDataAccess _data = new TestDataAccess();
        /// <summary>
        /// Commercial by default so publishing is allowed; the ProManage test turns this off.
        /// </summary>
        private readonly TestAppSettings _settings = new TestAppSettings { IsCommercial = true };
        private readonly IStaticMof _staticMof;

        public StaticMofTests()
        {
            // The variable is process-wide and must be set before anything touches WMI, because
            // the repository folder is read from it.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", _repository);
            var container = new UnityContainer();
            container.RegisterType<IStaticMof, StaticMof>();
            container.RegisterInstance<IDataAccess>(_data);
            container.RegisterInstance<IAppSettings>(_settings);
            _staticMof = container.Resolve<IStaticMof>();
        }

        /// <summary>
        /// Recursive delete also removes the compiled namespace files.
        /// </summary>
        public void Dispose() => Directory.Delete(_repository, true);

        [Fact]
        public void Registration_CreatesRegisteredDeviceWithTimestamp()
        {
            // The classes have to be defined before StaticMof has anywhere to write.
            CompileMof();
            _data.RegisterStatus = "7XK2Q33";
            _data.TimeStamp = "1765382400";
            _staticMof.Registration();
            // 1765382400 seconds is 2025-12-10 16:00 UTC; the expected DMTF text shows that
            // instant in local time.
            Assert.Equal(new[] { new object[] { "PC-1", true, Dmtf(new DateTime(2025, 12, 10, 16, 0, 0, DateTimeKind.Utc)) } }, Values(DeviceRegistration));
        }

        [Fact]
        public void Registration_UpdatesTheUnregisteredDevice()
        {
            CompileMof();
            _staticMof.Registration();
            // With RegisterStatus and TimeStamp null, the device is published as unregistered with
            // 1970-01-01 read as local time.
            Assert.Equal(new[] { new object[] { "PC-1", false, Dmtf(new DateTime(1970, 1, 1)) } }, Values(DeviceRegistration));

            _data.RegisterStatus = "7XK2Q33";
            _data.TimeStamp = "0";
            _staticMof.Registration();
            // "0" is the epoch in UTC, so it differs from the local 1970-01-01 above by the local
            // offset. The single row shows the instance was replaced, not added.
            Assert.Equal(new[] { new object[] { "PC-1", true, Dmtf(DateTime.UnixEpoch) } }, Values(DeviceRegistration));
        }

        [Fact]
        public void SystemInformation_CreatesThenUpdatesTheDevice()
        {
            CompileMof();
            _data.Token = new MyAccountToken { RefereshToken = "token" };
            _data.Warranty = new Warranty { Status = EWarrantyStatus.InWarranty, ExpiryDate = new DateTime(2028, 3, 31) };
            _staticMof.SystemInformation();
            // Order is name, AccountSyncComplete, WarrantyStatus, WarrantyExpiration,
            // InstalledVersion: InWarranty gives 1 and the version is GetInstalledVersion's "3.2".
            Assert.Equal(new[] { new object[] { "PC-1", true, 1u, Dmtf(new DateTime(2028, 3, 31)), "3.2" } }, Values(SystemInformationTable));

            _data.Token = new MyAccountToken();
            _data.Warranty = new Warranty { Status = EWarrantyStatus.DeviceNotFound };
            _staticMof.SystemInformation();
            object[] system = Assert.Single(Values(SystemInformationTable));
            // `[1..3]` takes indexes 1 and 2. A token without a refresh token gives false, and
            // DeviceNotFound gives 13, not its enum position 9.
            Assert.Equal(new object[] { false, 13u }, system[1..3]);
            // For DeviceNotFound the expiration is checked only against today's date, the first 8
            // DMTF characters (yyyyMMdd), since the exact time can't be known.
            Assert.StartsWith(Dmtf(DateTime.Now)[..8], (string)system[3]);
        }

        [Fact]
        public void AlertInformation_WritesOneInstancePerAlert()
        {
            CompileMof();
            _data.Alerts.Add(new Alert { TrapId = 2001, EventId = 7, Message = "Disk", TimeStamp = "2026-12-01T09:00:00" });
            _data.Alerts.Add(new Alert { TrapId = 2001, TimeStamp = "2026-12-02T09:00:00" });
            _staticMof.AlertInformation();
            // Two alerts share trap id 2001 and both are kept. The missing EventId and Message
            // come back null.
            Assert.Equal(new[]
            {
                new object[] { "PC-1", 2001u, 7u, "Disk", Dmtf(new DateTime(2026, 12, 1, 9, 0, 0)) },
                new object[] { "PC-1", 2001u, null, null, Dmtf(new DateTime(2026, 12, 2, 9, 0, 0)) },
            }, Values(AlertInformationTable));
        }

        [Fact]
        public void CaseInformation_WritesCodesAndAlertTokens()
        {
            CompileMof();
            AddCases();
            _staticMof.CaseInformation();
            // C1 is External/InProgress, giving 1 and 3, with tokens "EventId:TrapId" or the bare
            // trap id. C2 is Internal/Unknown, giving 2 and 6, and has no title and no alerts, so
            // both are null.
            Assert.Equal(new[]
            {
                new object[] { "PC-1", "C1", "Disk", 1u, 3u, Dmtf(new DateTime(2026, 12, 1)), new[] { "7:2001", "2002" } },
                new object[] { "PC-1", "C2", null, 2u, 6u, Dmtf(new DateTime(2026, 12, 2)), null },
            }, Values(CaseInformationTable));
        }

        [Fact]
        public void Publishing_AgainRemovesStaleCasesAndAlertsOnly()
        {
            CompileMof();
            AddCases();
            _staticMof.AlertInformation();
            _staticMof.CaseInformation();

            // Dropping C1 and alert 2001 checks that republishing deletes their instances and
            // leaves C2 and 2002.
            _data.Cases.RemoveAt(0);
            _data.Alerts.RemoveAt(0);
            _staticMof.AlertInformation();
            _staticMof.CaseInformation();
            Assert.Equal("C2", Assert.Single(Values(CaseInformationTable))[1]);
            Assert.Equal(2002u, Assert.Single(Values(AlertInformationTable))[1]);
        }

        [Fact]
        public void Publishing_NeedsACommercialOrProManageInstallation()
        {
            CompileMof();
            AddCases();
            _settings.IsCommercial = false;
            _staticMof.Registration();
            _staticMof.SystemInformation();
            _staticMof.AlertInformation();
            _staticMof.CaseInformation();
            // Counts order is registration, system, alert, case: with neither installation kind,
            // none is written.
            Assert.Equal(new[] { 0, 0, 0, 0 }, Counts());

            // ProManage alone is enough for CaseInformation to publish both cases.
            _settings.IsPromanage = true;
            _staticMof.CaseInformation();
            Assert.Equal(new[] { 0, 0, 0, 2 }, Counts());
        }

        [Fact]
        public void CheckAndRestoreWmi_CompilesTheMofAndPublishesOnce()
        {
            // No CompileMof here, because CheckAndRestoreWmi compiles the MOF itself. Clearing the
            // cases before the second call shows it publishes only once: the counts still show
            // both cases.
            AddCases();
            _staticMof.CheckAndRestoreWmi(false);
            _data.Cases.Clear();
            _staticMof.CheckAndRestoreWmi(false);
            Assert.Equal(new[] { 1, 1, 2, 2 }, Counts());
        }

        [Fact]
        public void CheckAndRestoreWmi_OnFirstStartPublishesNoAlertsOrCases()
        {
            AddCases();
            // true means the first service start: registration and system information are written,
            // but no alerts or cases.
            _staticMof.CheckAndRestoreWmi(true);
            Assert.Equal(new[] { 1, 1, 0, 0 }, Counts());
        }

        [Fact]
        public void CheckAndRestoreWmi_WarnsAndPublishesNothingWhenMofcompFails()
        {
            // The MOF in the output folder is overwritten with an unterminated class so compiling
            // fails. Console output is redirected to capture the logger's lines, and both are
            // restored before the asserts.
            string mof = Path.Combine(AppContext.BaseDirectory, "SupportAssist.mof");
            string text = File.ReadAllText(mof);
            TextWriter console = Console.Out;
            var log = new StringWriter();
            File.WriteAllText(mof, "class DeviceRegistration {");
            Console.SetOut(log);
            _staticMof.CheckAndRestoreWmi(false);
            Console.SetOut(console);
            File.WriteAllText(mof, text);

            // "(1)" is the compiler's exit code, and no INFO line may appear at all after the
            // failure.
            Assert.Contains("WARN StaticMof: Compiling .mof file failed (1).", log.ToString());
            Assert.DoesNotContain("INFO", log.ToString());
        }

        /// <summary>
        /// Two cases and two alerts; through TestDataAccess, C1 gets both alerts and C2 none.
        /// </summary>
        private void AddCases()
        {
            _data.Cases.Add(new CaseDetails { CaseId = "C1", Title = "Disk", ServiceRequestType = EServiceRequestType.External, Status = "InProgress", CreatedOn = "2026-12-01T00:00:00" });
            _data.Cases.Add(new CaseDetails { CaseId = "C2", ServiceRequestType = EServiceRequestType.Internal, Status = "Unknown", CreatedOn = "2026-12-02T00:00:00" });
            _data.Alerts.Add(new Alert { TrapId = 2001, EventId = 7, TimeStamp = "2026-12-01T00:00:00" });
            _data.Alerts.Add(new Alert { TrapId = 2002, TimeStamp = "2026-12-01T00:00:00" });
        }

        private static void CompileMof()
        {
            // Runs from the output folder and waits, so the classes exist before the test
            // publishes; the exit code is not checked.
            Process.Start(new ProcessStartInfo("wbem\\mofcomp.exe", "SupportAssist.mof") { WorkingDirectory = AppContext.BaseDirectory }).WaitForExit();
        }

        private static object[][] Values(string className)
        {
            var searcher = new ManagementObjectSearcher(new ManagementScope(WmiScope), new ObjectQuery("SELECT * FROM " + className));
            // One array per instance, holding its values in property order.
            return searcher.Get().Cast<ManagementObject>().Select(instance => instance.Properties.Select(property => property.Value).ToArray()).ToArray();
        }

        private static int[] Counts()
        {
            return new[] { DeviceRegistration, SystemInformationTable, AlertInformationTable, CaseInformationTable }.Select(name => Values(name).Length).ToArray();
        }

        /// <summary>
        /// Expected times go through the same DMTF conversion as the values read back.
        /// </summary>
        private static string Dmtf(DateTime date) => ManagementDateTimeConverter.ToDmtfDateTime(date);
    }

    public class TestAppSettings : IAppSettings
    {
        public bool IsCommercial { get; set; }

        public bool IsPromanage { get; set; }
    }

    public class TestDataAccess : IDataAccess
    {
        /// <summary>
        /// Public fields let tests change answers between calls; RegisterStatus, TimeStamp and
        /// Token start null.
        /// </summary>
        public string RegisterStatus;
        public string TimeStamp;
        public List<CaseDetails> Cases = new List<CaseDetails>();
        public List<Alert> Alerts = new List<Alert>();
        public MyAccountToken Token;
        public Warranty Warranty = new Warranty();

        public Device GetDeviceDetails() => new Device { Name = "PC-1" };

        /// <summary>
        /// Any setting other than RegisterStatus, such as ServiceNotStartedTimeStamp, reads
        /// TimeStamp.
        /// </summary>
        public string GetAppSettingValue(EAppSetting appSetting) => appSetting == EAppSetting.RegisterStatus ? RegisterStatus : TimeStamp;

        /// <summary>
        /// Returns the live list, so a test's Add, RemoveAt or Clear shows at the next publish.
        /// </summary>
        public List<CaseDetails> GetCaseInformationforWMI() => Cases;

        /// <summary>
        /// Only C1 has alerts, and it gets every alert in the list.
        /// </summary>
        public List<Alert> GetAlertDetailsforWMICase(string caseId) => caseId == "C1" ? Alerts : new List<Alert>();

        public List<Alert> GetAlertInformationforWMI() => Alerts;

        public string GetInstalledVersion() => "3.2";

        public MyAccountToken GetTokens() => Token;

        public Warranty GetWarranty() => Warranty;
    }
}
