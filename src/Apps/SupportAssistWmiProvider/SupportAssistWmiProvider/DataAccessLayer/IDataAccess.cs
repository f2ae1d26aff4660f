using System.Collections.Generic;
using Torritix.Services.SupportAssist.DomainModel;

namespace Torritix.Services.SupportAssist.DataAccessLayer
{
    /// <summary>
    /// The SupportAssist service's stored state, handed in by the service.
    /// </summary>
    public interface IDataAccess
    {
        Device GetDeviceDetails();

        /// <summary>
        /// The stored value of a setting, or null or empty when it is not set.
        /// </summary>
        string GetAppSettingValue(EAppSetting appSetting);

        /// <summary>
        /// Each case becomes one CaseInformation instance, and a case missing from a later list is
        /// removed from WMI.
        /// </summary>
        List<CaseDetails> GetCaseInformationforWMI();

        List<Alert> GetAlertDetailsforWMICase(string caseId);

        List<Alert> GetAlertInformationforWMI();

        string GetInstalledVersion();

        MyAccountToken GetTokens();

        Warranty GetWarranty();
    }
}
