/*
 * Names that must match what SupportAssist.mof declares: the namespace, the four classes, their
 * properties and a query for each class. The file also holds the log texts for the WMI publishing
 * steps. A name changed here without matching the MOF makes queries and property access fail
 * against the compiled classes.
 */
namespace Torritix.Services.SupportAssist.UtilityFiles
{
    /// <summary>
    /// The names of SupportAssist.mof, the queries on its classes and the log texts of the WMI provider.
    /// </summary>
    public static class Constants
    {
        #region WMI

        /// <summary>
        /// The escaped backslash makes this root\SupportAssist.
        /// </summary>
        public const string WmiScope = "root\\SupportAssist";
        public const string DeviceRegistration = "DeviceRegistration";
        public const string SystemInformationTable = "SystemInformation";
        public const string CaseInformationTable = "CaseInformation";
        public const string AlertInformationTable = "AlertInformation";
        /// <summary>
        /// Each query is built from its class constant at compile time, so renaming a class also
        /// changes its query.
        /// </summary>
        public const string DeviceRegistrationQuery = "SELECT * FROM " + DeviceRegistration;
        public const string SystemInformationQuery = "SELECT * FROM " + SystemInformationTable;
        public const string CaseInformationQuery = "SELECT * FROM " + CaseInformationTable;
        public const string WMIAlertInformationQuery = "SELECT * FROM " + AlertInformationTable;
        public const string WMIWorkstation = "Workstation";
        public const string WMISystemWorkstation = "SystemName";
        public const string RegistrationStatus = "RegistrationStatus";
        public const string LastRegistrationTimestamp = "LastRegistrationTimestamp";
        public const string AccountSyncComplete = "AccountSyncComplete";
        public const string WarrantyStatus = "WarrantyStatus";
        public const string WarrantyExpiration = "WarrantyExpiration";
        public const string InstalledVersion = "InstalledVersion";
        public const string WMICaseID = "CaseID";
        public const string WMICaseTitle = "Title";
        /// <summary>
        /// The tests publish this as uint32: External as 1, Internal as 2.
        /// </summary>
        public const string WMICaseSRtype = "ServiceRequestType";
        /// <summary>
        /// Published as uint32 in the tests: InProgress as 3, Unknown as 6.
        /// </summary>
        public const string WMICaseStatus = "Status";
        public const string WMICaseCreatedOn = "CreatedOn";
        /// <summary>
        /// A string array of alert tokens; the tests show null, not an empty array, for a case
        /// without alerts.
        /// </summary>
        public const string WMICaseAlerts = "Alerts";
        public const string WMIAlertID = "AlertID";
        public const string WMIEventID = "EventID";
        public const string WMIAlertMessage = "Message";
        public const string WMIAlertTime = "AlertTime";
        /// <summary>
        /// Joins EventId and TrapId in a case token: EventId 7 and trap 2001 give "7:2001"; with no
        /// EventId the token is the trap id alone.
        /// </summary>
        public const string WMIPrefixColonSeparator = ":";

        /// <summary>
        /// The last registration time of a device that has none.
        /// </summary>
        public const string DefaultValue = "1970-01-01T00:00:00";

        #endregion WMI

        #region Log texts

        public const string RegistrationStart = "Writing the device registration to WMI.";
        /// <summary>
        /// The failure texts end in ": " so a reason can follow on the same line.
        /// </summary>
        public const string RegistrationEnd = "Writing the device registration to WMI failed: ";
        public const string SystemInfoEnd = "Writing the system information to WMI failed: ";
        public const string CaseInfoStart = "Writing the case information to WMI.";
        public const string CaseInfoEnd = "Writing the case information to WMI failed: ";
        public const string AlertInfoStart = "Writing the alert information to WMI.";
        public const string AlertInfoEnd = "Writing the alert information to WMI failed: ";

        #endregion Log texts
    }
}
