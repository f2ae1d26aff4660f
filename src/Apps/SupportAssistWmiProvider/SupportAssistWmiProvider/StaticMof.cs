/*
 * Copies device data from the data access layer into WMI classes under one scope, so WMI clients
 * can query registration, system, case and alert data. Each publishing method returns at once
 * unless IsCommercial or IsPromanage is true. It then reads from DataAccess and either updates the
 * matching instances or creates one, and it logs and swallows any exception. Case and alert
 * instances are replaced as a whole: all existing ones are deleted before the current rows are
 * written. CheckAndRestoreWmi probes the provider, and if the probe throws it recompiles the MOF
 * and runs the publishers again. DataAccess and AppSettings are filled by Unity and must be set
 * before any publisher runs.
 */
using Torritix.Services.SupportAssist.DataAccessLayer;
using Torritix.Services.SupportAssist.Logger;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;

namespace Torritix.Services.SupportAssist.SupportAssistWmiProvider
{
    using Torritix.Services.SupportAssist.ApplicationSettings;
    using Torritix.Services.SupportAssist.DomainModel;
    using Torritix.Services.SupportAssist.Persistence.Helpers;
    using Torritix.Services.SupportAssist.UtilityFiles;
    using Unity;
    using System.Collections.Generic;

    public class StaticMof : IStaticMof
    {
        #region variables

        /// <summary>
        /// Shared by all instances; each log entry is tagged with the executing assembly's version
        /// string.
        /// </summary>
        private static readonly ILogger _log = LogManager.GetLogger(typeof(StaticMof), Assembly.GetExecutingAssembly().GetName().Version.ToString());
        /// <summary>
        /// Relative path: RestoreWmi joins it to Environment.SystemDirectory, giving the wbem
        /// folder under the system directory.
        /// </summary>
        private const string _mofCompilerName = "wbem\\mofcomp.exe";
        //Path of the mof

        private const string _mofFileName = "SupportAssist.mof";

        /// <summary>
        /// readonly object of wmi scope.Referred to connect with wmi service for execution of query.
        /// </summary>
        private readonly ManagementScope _scope = new ManagementScope(Constants.WmiScope);

        #endregion variables

        #region Properties

        /// <summary>
        /// Data Access binding.
        /// </summary>
        [Dependency]
        public IDataAccess DataAccess { get; set; }

        /// <summary>
        /// Its IsCommercial and IsPromanage flags gate all four publishing methods.
        /// </summary>
        [Dependency]
        public IAppSettings AppSettings { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// -Update Device Registration information in WMI and timestamp when the started information is written.
        /// </summary>
        public void Registration()
        {
            try
            {
                // Publishing happens only when at least one flag is true; when both are false the
                // method returns before logging or touching WMI.
                if (AppSettings.IsCommercial == false && AppSettings.IsPromanage == false)
                    return;

                _log.Info(Constants.RegistrationStart);

                // The device name is the key compared against each instance's Workstation
                // property.
                string deviceID = DataAccess.GetDeviceDetails().Name;
                // A null or empty RegisterStatus means the device is treated as unregistered.
                string serviceTagRegistered = DataAccess.GetAppSettingValue(EAppSetting.RegisterStatus);
                string serviceNotStartedTimeStamp = DataAccess.GetAppSettingValue(EAppSetting.ServiceNotStartedTimeStamp);
                // Starts from the default value in Constants; it is written unchanged when no
                // ServiceNotStartedTimeStamp is stored.
                DateTime lastRegistrationTimestamp = Convert.ToDateTime(Constants.DefaultValue);

                if (!string.IsNullOrEmpty(serviceNotStartedTimeStamp))
                {
                    // The setting holds a Unix timestamp as text. A non-numeric value makes
                    // Convert.ToInt64 throw, and the outer catch then abandons the whole update.
                    lastRegistrationTimestamp = ExtensionUtility.ConvertToSystemDateTimeFromUnixTimeStamp(Convert.ToInt64(serviceNotStartedTimeStamp));
                }

                ObjectQuery objectQuery = new ObjectQuery(Constants.DeviceRegistrationQuery);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(_scope, objectQuery);

                // update device registered status
                ManagementObjectCollection collection = searcher.Get();
                // A new instance is created only when the class has no instances at all. If
                // instances exist but none matches deviceID, nothing is written.
                if (collection.Count > 0)
                {
                    foreach (ManagementObject managementObject in collection)
                    {
                        // A null Workstation property makes ToString throw, which ends the loop
                        // through the catch block.
                        if (managementObject[Constants.WMIWorkstation].ToString() == deviceID)
                        {
                            if (string.IsNullOrEmpty(serviceTagRegistered))
                            {
                                // When unregistered, only the status is set to false; the existing
                                // LastRegistrationTimestamp is left as it was.
                                managementObject[Constants.RegistrationStatus] = false;
                                managementObject.Put();
                            }
                            else
                            {
                                managementObject[Constants.RegistrationStatus] = true;
                                // WMI datetime properties take DMTF strings, so the DateTime is
                                // converted before assignment.
                                managementObject[Constants.LastRegistrationTimestamp] = ManagementDateTimeConverter.ToDmtfDateTime(lastRegistrationTimestamp);
                                managementObject.Put();
                            }
                        }
                    }
                }
                else
                {
                    //try to create instance if device registration does not exist
                    ManagementClass managementClass = new ManagementClass(Constants.WmiScope, Constants.DeviceRegistration, null);
                    // CreateInstance only builds the object locally; nothing reaches WMI until Put
                    // is called.
                    ManagementObject deviceRegistration = managementClass.CreateInstance();
                    if (deviceRegistration != null)
                    {
                        deviceRegistration[Constants.WMIWorkstation] = deviceID;
                        // Uses the same rule as the update branch: registered exactly when
                        // RegisterStatus is non-empty.
                        deviceRegistration[Constants.RegistrationStatus] = !string.IsNullOrEmpty(serviceTagRegistered);
                        deviceRegistration[Constants.LastRegistrationTimestamp] = ManagementDateTimeConverter.ToDmtfDateTime(lastRegistrationTimestamp);
                        deviceRegistration.Put();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the RegistrationEnd prefix and not rethrown, so callers
                // such as RestoreWmi carry on to the next publisher.
                _log.Error(Constants.RegistrationEnd + ex.Message);
            }
        }

        /// <summary>
        /// Provides the information for the current case for wmi
        /// </summary>
        public void CaseInformation()
        {
            try
            {
                if (AppSettings.IsCommercial == false && AppSettings.IsPromanage == false)
                    return;
                _log.Info(Constants.CaseInfoStart);
                string deviceName = DataAccess.GetDeviceDetails().Name.ToString();
                // Each returned case becomes one WMI instance below.
                List<CaseDetails> casesDetail = DataAccess.GetCaseInformationforWMI(); //gets the cases details
                List<string> alertTokens = new List<string> { };
                ObjectQuery objectQuery = new ObjectQuery(Constants.CaseInformationQuery);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(_scope, objectQuery);

                //deletes the previous entry stored in the wmi
                using (ManagementObjectCollection mgmtObjectCollection = searcher.Get())
                {
                    // Every existing instance is deleted first, so the class mirrors only the
                    // current cases. An empty case list leaves the class empty.
                    foreach (ManagementObject mgtObject in mgmtObjectCollection)
                    {
                        mgtObject.Delete();
                    }
                }

                ManagementClass managementClass = new ManagementClass(Constants.WmiScope, Constants.CaseInformationTable, null);
                // One local instance object is reused for all cases. Every property, including
                // Alerts, is reassigned before each Put, so no value carries over from the
                // previous case.
                ManagementObject managementObject = managementClass.CreateInstance();
                foreach (CaseDetails caseDetails in casesDetail)
                {
                    // Cleared per case so tokens from the previous case are not written again.
                    alertTokens.Clear();
                    if (managementObject != null)
                    {
                        managementObject[Constants.WMIWorkstation] = deviceName;
                        managementObject[Constants.WMICaseID] = caseDetails.CaseId;
                        managementObject[Constants.WMICaseTitle] = caseDetails.Title;
                        // Enum and string values are stored as the numeric codes produced by the
                        // converters below.
                        managementObject[Constants.WMICaseSRtype] = ConvertServiceRequestType(caseDetails.ServiceRequestType);
                        managementObject[Constants.WMICaseStatus] = ConvertCaseStatus(caseDetails.Status);
                        // CreatedOn is parsed with Convert.ToDateTime. A value that will not parse
                        // throws and stops the remaining cases, after the old instances have
                        // already been deleted.
                        managementObject[Constants.WMICaseCreatedOn] = ManagementDateTimeConverter.ToDmtfDateTime(Convert.ToDateTime(caseDetails.CreatedOn));
                        List<Alert> alertList = DataAccess.GetAlertDetailsforWMICase(caseDetails.CaseId);
                        if (alertList.Count != 0)
                        {
                            // Each token is the EventId, the separator constant, then the TrapId.
                            // For example, EventId 42 and TrapId 7 give 42, the separator, then 7.
                            // TrapId alone is used only when EventId's text is empty.
                            foreach (Alert alert in alertList)
                            {
                                // check if eventID exist for that alert
                                if (alert.EventId.ToString() != string.Empty)
                                    alertTokens.Add(alert.EventId.ToString() + Constants.WMIPrefixColonSeparator + alert.TrapId.ToString());
                                else
                                    alertTokens.Add(alert.TrapId.ToString());
                            }

                            // The tokens are stored as a string array property on the instance.
                            managementObject[Constants.WMICaseAlerts] = alertTokens.ToArray();
                        }
                        else
                        {
                            // Setting null explicitly clears any array left on the reused object
                            // by the previous case.
                            managementObject[Constants.WMICaseAlerts] = null;
                        }

                        managementObject.Put();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed. Instances already deleted or written stay as they are.
                _log.Error(Constants.CaseInfoEnd + ex.Message);
            }
        }

        /// <summary>
        /// Provides the information for the current alert details for wmi
        /// </summary>
        public void AlertInformation()
        {
            try
            {
                if (AppSettings.IsCommercial == false && AppSettings.IsPromanage == false)
                    return;
                _log.Info(Constants.AlertInfoStart);
                string deviceName = DataAccess.GetDeviceDetails().Name.ToString();
                // Each returned alert becomes one WMI instance below.
                List<Alert> alertsDetail = DataAccess.GetAlertInformationforWMI();//gets the alert details
                ObjectQuery objectQuery = new ObjectQuery(Constants.WMIAlertInformationQuery);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(_scope, objectQuery);
                using (ManagementObjectCollection mgmtObjectCollection = searcher.Get())
                {
                    //deletes the previous entry stored in the wmi
                    foreach (ManagementObject mgtObject in mgmtObjectCollection)
                    {
                        // Deleted before rewriting, as in CaseInformation, so stale alerts do not
                        // remain.
                        mgtObject.Delete();
                    }
                }

                ManagementClass managementClass = new ManagementClass(Constants.WmiScope, Constants.AlertInformationTable, null);
                // Reused for every alert; all five properties are reassigned before each Put.
                ManagementObject managementObject = managementClass.CreateInstance();
                foreach (Alert alert in alertsDetail)
                {
                    if (managementObject != null)
                    {
                        managementObject[Constants.WMIWorkstation] = deviceName;
                        managementObject[Constants.WMIAlertID] = alert.TrapId;
                        managementObject[Constants.WMIEventID] = alert.EventId;
                        managementObject[Constants.WMIAlertMessage] = alert.Message;
                        // TimeStamp is parsed with Convert.ToDateTime, and a parse failure ends
                        // the loop through the catch block.
                        managementObject[Constants.WMIAlertTime] = ManagementDateTimeConverter.ToDmtfDateTime(Convert.ToDateTime(alert.TimeStamp));
                        managementObject.Put();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, like the other publishers.
                _log.Error(Constants.AlertInfoEnd + ex.Message);
            }
        }

        /// <summary>
        /// Provides the information of device details for wmi
        /// </summary>
        public void SystemInformation()
        {
            try
            {
                if (AppSettings.IsCommercial == false && AppSettings.IsPromanage == false)
                    return;

                string deviceID = DataAccess.GetDeviceDetails().Name;
                string installedVersion = DataAccess.GetInstalledVersion();
                MyAccountToken myAccountToken = DataAccess.GetTokens();
                bool isAccountSyncComplete = false;
                // Account sync counts as complete only when a token record exists and its
                // RefereshToken is non-empty.
                if (myAccountToken != null && !string.IsNullOrEmpty(myAccountToken.RefereshToken))
                    isAccountSyncComplete = true;
                // GetWarranty is called twice, once for the status and once for the expiry date.
                int warrantyStatusId = ConvertWarrantyStatusType(DataAccess.GetWarranty().Status);
                DateTime expDate = DataAccess.GetWarranty().ExpiryDate;
                // Defaults to the current time. It is replaced only when ExpiryDate is set,
                // meaning it is not DateTime.MinValue.
                var warrantyExpiration = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
                if (expDate != DateTime.MinValue)
                    warrantyExpiration = ManagementDateTimeConverter.ToDmtfDateTime(expDate);

                ObjectQuery objectQuery = new ObjectQuery(Constants.SystemInformationQuery);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(_scope, objectQuery);

                // update system information
                ManagementObjectCollection collection = searcher.Get();
                // Same pattern as Registration: update the instance whose workstation matches, or
                // create one only when the class is empty.
                if (collection.Count > 0)
                {
                    foreach (ManagementObject managementObject in collection)
                    {
                        // This class keys on WMISystemWorkstation, not the WMIWorkstation property
                        // used by the other classes.
                        if (managementObject[Constants.WMISystemWorkstation].ToString() == deviceID)
                        {
                            managementObject[Constants.AccountSyncComplete] = isAccountSyncComplete;
                            managementObject[Constants.WarrantyStatus] = warrantyStatusId;
                            managementObject[Constants.WarrantyExpiration] = warrantyExpiration;
                            // A null installed version makes ToString throw, and the catch below
                            // then skips the Put.
                            managementObject[Constants.InstalledVersion] = installedVersion.ToString();

                            managementObject.Put();
                        }
                    }
                }
                else
                {
                    //try to create instance if system information does not exist
                    ManagementClass managementClass = new ManagementClass(Constants.WmiScope, Constants.SystemInformationTable, null);
                    ManagementObject systemInformation = managementClass.CreateInstance();
                    if (systemInformation != null)
                    {
                        systemInformation[Constants.WMISystemWorkstation] = deviceID;
                        systemInformation[Constants.AccountSyncComplete] = isAccountSyncComplete;
                        systemInformation[Constants.WarrantyStatus] = warrantyStatusId;
                        systemInformation[Constants.WarrantyExpiration] = warrantyExpiration;
                        systemInformation[Constants.InstalledVersion] = installedVersion.ToString();

                        systemInformation.Put();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed; not rethrown.
                _log.Error(Constants.SystemInfoEnd + ex.Message);
            }
        }

        /// <summary>
        /// Recompiles and republishes only when the probe fails. The flag is passed on to decide
        /// whether alerts and cases are republished too.
        /// </summary>
        public void CheckAndRestoreWmi(bool isFirstServiceStart)
        {
            if (!IsWmiOk())
            {
                RestoreWmi(isFirstServiceStart);
            }
        }

        /// <summary>
        /// converts the warranty status returned to its corresponding value
        /// </summary>
        /// <param name="warrantyStatus"></param>
        /// <returns></returns>
        private static int ConvertWarrantyStatusType(EWarrantyStatus warrantyStatus)
        {
            // The numbers are written as-is into the WarrantyStatus property. The codes are not
            // contiguous: NotSet and any unlisted value give 0, Invalid gives 12 and
            // DeviceNotFound gives 13.
            switch (warrantyStatus)
            {
                case EWarrantyStatus.InWarranty:
                    return 1;//inwarranty
                case EWarrantyStatus.OutOfWarranty:
                    return 2;//out of warranty
                case EWarrantyStatus.PartiallyProvisioned:
                    return 3; //partially provisioned
                case EWarrantyStatus.Provisioned:
                    return 4; //provisioned
                case EWarrantyStatus.Expired:
                    return 5; //expired
                case EWarrantyStatus.Unprovisioned:
                    return 6; //unprovisioned
                case EWarrantyStatus.NotSet:
                    return 0; //not set
                case EWarrantyStatus.Unknown:
                    return 7; //unknown
                case EWarrantyStatus.DeviceNotFound:
                    return 13; //device not found
                case EWarrantyStatus.Invalid:
                    return 12; //invalid
                default:
                    return 0;
            }
        }

        /// <summary>
        /// converts the service request type returned to its corresponding value
        /// </summary>
        /// <param name="serviceRequestType"></param>
        /// <returns></returns>
        private int ConvertServiceRequestType(EServiceRequestType serviceRequestType)
        {
            // Only External (1) and Internal (2) have codes; any other value maps to 0.
            switch (serviceRequestType)
            {
                case EServiceRequestType.External://external
                    return 1;
                case EServiceRequestType.Internal://internal
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// converts the case status returned to its corresponding value
        /// </summary>
        /// <param name="caseStatus"></param>
        /// <returns></returns>
        private int ConvertCaseStatus(string caseStatus)
        {
            // The match is exact and case-sensitive. A null, differently cased or unknown status
            // falls to the default 6.
            switch (caseStatus)
            {
                case "Created": //created
                    return 0;
                case "OnHold": //onhold
                    return 1;
                case "Submitted": //submitted
                    return 2;
                case "InProgress": //inprogress
                    return 3;
                case "Resolved": //Resolved
                    return 4;
                case "Closed": //closed
                    return 5;
                default: //nocase
                    return 6;
            }
        }

        /// <summary>
        /// Checks whether an instance of the device registration class can be created in WMI.
        /// </summary>
        private bool IsWmiOk()
        {
            try
            {
                var mgmtClass = new ManagementClass(Constants.WmiScope, Constants.DeviceRegistration, null);
                // The instance is never Put, so the probe writes nothing. It only checks that the
                // class can be reached and instantiated.
                mgmtClass.CreateInstance(); //this will trigger provider and an exception would be thrown if it is broken

                return true;
            }
            catch (Exception)
            {
                // Any exception counts as broken, which makes CheckAndRestoreWmi run RestoreWmi.
                _log.Warn("WMI is broken or missing");
                return false;
            }
        }

        private void RestoreWmi(bool isFirstServiceStart)
        {
            try
            {
                // Runs mofcomp with no window and no output redirection. The MOF file name is
                // relative and resolves against the working directory, which is set to the folder
                // of the executing assembly.
                using (var mofCompilerProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, _mofCompilerName),
                    Arguments = _mofFileName,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardError = false,
                    RedirectStandardOutput = false,
                    CreateNoWindow = true
                }))
                {
                    // Blocks without a timeout until the compiler exits.
                    mofCompilerProcess.WaitForExit();
                    // A non-zero exit code is logged and stops the restore, so no data is
                    // republished over a failed compile.
                    if (mofCompilerProcess.ExitCode != 0)
                    {
                        _log.Warn($"Compiling .mof file failed ({mofCompilerProcess.ExitCode}).");
                        return;
                    }

                    // After a successful compile the data is republished. Registration and system
                    // information are always written; alerts and cases are skipped on the first
                    // service start.
                    Registration();
                    SystemInformation();
                    if (!isFirstServiceStart)
                    {
                        AlertInformation();
                        CaseInformation();
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures such as mofcomp failing to start. The error is logged and not
                // rethrown to the caller.
                _log.Error("Error restoring WMI", ex);
            }
        }

        #endregion Methods
    }
}
