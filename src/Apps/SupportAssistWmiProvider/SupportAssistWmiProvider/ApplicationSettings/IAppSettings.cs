namespace Torritix.Services.SupportAssist.ApplicationSettings
{
    /// <summary>
    /// The kind of installation, handed in by the service.
    /// </summary>
    public interface IAppSettings
    {
        /// <summary>
        /// This or IsPromanage must be true for anything to be published.
        /// </summary>
        bool IsCommercial { get; }

        bool IsPromanage { get; }
    }
}
