namespace Torritix.Services.SupportAssist.SupportAssistWmiProvider
{
    /// <summary>
    /// Publishes the SupportAssist service's state into WMI.
    /// </summary>
    public interface IStaticMof
    {
        void Registration();

        void SystemInformation();

        void AlertInformation();

        void CaseInformation();

        /// <summary>
        /// When isFirstServiceStart is true, alerts and cases are not published.
        /// </summary>
        void CheckAndRestoreWmi(bool isFirstServiceStart);
    }
}
