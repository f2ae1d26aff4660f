/*
 * Runs StaticMof the way the service would and prints what it publishes. A Unity container builds
 * StaticMof from fixed device, case, alert, warranty and settings data.
 * `CheckAndRestoreWmi(false)` runs first, then the four publishing calls write into WMI. Each
 * class in `root\SupportAssist` is then queried, and every property of every instance is written
 * to the console.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Torritix.Services.SupportAssist.ApplicationSettings;
using Torritix.Services.SupportAssist.DataAccessLayer;
using Torritix.Services.SupportAssist.DomainModel;
using Torritix.Services.SupportAssist.UtilityFiles;
using Unity;

namespace Torritix.Services.SupportAssist.SupportAssistWmiProvider.Example
{
    /// <summary>
    /// Does the service's part: hands the data in through Unity, publishes it into WMI and reads the four classes back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Resolve builds StaticMof and supplies any IDataAccess or IAppSettings it asks for
            // from the instances registered below, so all registrations must come before Resolve.
            var container = new UnityContainer();
            container.RegisterType<IStaticMof, StaticMof>();
            container.RegisterInstance<IDataAccess>(new ExampleDataAccess());
            container.RegisterInstance<IAppSettings>(new ExampleAppSettings());
            IStaticMof staticMof = container.Resolve<IStaticMof>();
            // false marks a start that is not the service's first; the tests show that true
            // publishes no alerts or cases.
            staticMof.CheckAndRestoreWmi(false);
            staticMof.Registration();
            staticMof.SystemInformation();
            staticMof.AlertInformation();
            staticMof.CaseInformation();

            // This order sets the printing order: cases print before alerts, although alerts are
            // published first.
            foreach (string className in new[] { Constants.DeviceRegistration, Constants.SystemInformationTable, Constants.CaseInformationTable, Constants.AlertInformationTable })
            {
                var searcher = new ManagementObjectSearcher(new ManagementScope(Constants.WmiScope), new ObjectQuery("SELECT * FROM " + className));
                foreach (ManagementObject instance in searcher.Get())
                {
                    Console.WriteLine(className);
                    // A string array, such as a case's Alerts, is joined with ", " because its own
                    // ToString gives only the type name.
                    foreach (PropertyData property in instance.Properties)
                        Console.WriteLine($"    {property.Name} = {(property.Value is string[] values ? string.Join(", ", values) : property.Value)}");
                }
            }
        }
    }

    public class ExampleAppSettings : IAppSettings
    {
        /// <summary>
        /// With IsCommercial true, publishing goes ahead; the tests show nothing is written when
        /// neither this nor IsPromanage is set.
        /// </summary>
        public bool IsCommercial => true;

        public bool IsPromanage => false;
    }

    public class ExampleDataAccess : IDataAccess
    {
        public Device GetDeviceDetails() => new Device { Name = "LAB-PC-01" };

        /// <summary>
        /// RegisterStatus gives a non-empty value, and any other setting gives 1765382400 seconds,
        /// which the tests read as 2025-12-10 16:00 UTC.
        /// </summary>
        public string GetAppSettingValue(EAppSetting appSetting) => appSetting == EAppSetting.RegisterStatus ? "7XK2Q33" : "1765382400";

        public List<CaseDetails> GetCaseInformationforWMI() => new List<CaseDetails>
        {
            new CaseDetails { CaseId = "1001", Title = "Disk failure", ServiceRequestType = EServiceRequestType.External, Status = "InProgress", CreatedOn = "2026-12-01T09:30:00" },
            new CaseDetails { CaseId = "1002", Title = "Battery check", ServiceRequestType = EServiceRequestType.Internal, Status = "Submitted", CreatedOn = "2026-12-05T14:00:00" },
        };

        /// <summary>
        /// Only case 1001 has alerts: `GetRange(0, 2)` takes indexes 0 and 1, that is trap ids 2001
        /// and 2002. Case 1002 gets an empty list.
        /// </summary>
        public List<Alert> GetAlertDetailsforWMICase(string caseId) => caseId == "1001" ? GetAlertInformationforWMI().GetRange(0, 2) : new List<Alert>();

        /// <summary>
        /// Alert 2002 has no EventId, so it stays null; the tests show such an alert's case token
        /// is just the trap id, while 2001 gives "7:2001".
        /// </summary>
        public List<Alert> GetAlertInformationforWMI() => new List<Alert>
        {
            new Alert { TrapId = 2001, EventId = 7, Message = "Disk predictive failure", TimeStamp = "2026-12-01T09:00:00" },
            new Alert { TrapId = 2002, Message = "Disk SMART error", TimeStamp = "2026-12-01T09:05:00" },
            new Alert { TrapId = 3001, EventId = 12, Message = "Battery low", TimeStamp = "2026-12-05T13:45:00" },
        };

        public string GetInstalledVersion() => "3.2.0.85";

        /// <summary>
        /// A non-empty RefereshToken; the tests publish AccountSyncComplete as true for this and
        /// false for a token without one.
        /// </summary>
        public MyAccountToken GetTokens() => new MyAccountToken { RefereshToken = "token" };

        /// <summary>
        /// The tests show InWarranty published as warranty status 1, with this expiry as its DMTF
        /// date.
        /// </summary>
        public Warranty GetWarranty() => new Warranty { Status = EWarrantyStatus.InWarranty, ExpiryDate = new DateTime(2028, 3, 31) };
    }
}
