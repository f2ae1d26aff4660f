/*
 * Plain data that StaticMof gets through IDataAccess: the device name, warranty, account token,
 * cases and alerts, plus the enums for warranty status, request type and setting keys.
 */
using System;

namespace Torritix.Services.SupportAssist.DomainModel
{
    public class Device
    {
        public string Name { get; set; }
    }

    public class Warranty
    {
        /// <summary>
        /// The tests publish InWarranty as 1 and DeviceNotFound as 13, so WMI values don't follow
        /// this enum's order.
        /// </summary>
        public EWarrantyStatus Status { get; set; }

        public DateTime ExpiryDate { get; set; }
    }

    public class MyAccountToken
    {
        public string RefereshToken { get; set; }
    }

    public class CaseDetails
    {
        public string CaseId { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// The tests publish External as 1 and Internal as 2, not as the enum values 0 and 1.
        /// </summary>
        public EServiceRequestType ServiceRequestType { get; set; }

        /// <summary>
        /// Created, OnHold, Submitted, InProgress, Resolved or Closed.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Text such as "2026-12-01T00:00:00", which the tests read back as a DMTF datetime.
        /// </summary>
        public string CreatedOn { get; set; }
    }

    public class Alert
    {
        /// <summary>
        /// Published as the uint32 AlertID, and also in the case tokens, where "7:2001" puts
        /// EventId before it.
        /// </summary>
        public int TrapId { get; set; }

        /// <summary>
        /// Null, and so printed empty, when the alert has no event id.
        /// </summary>
        public int? EventId { get; set; }

        public string Message { get; set; }

        public string TimeStamp { get; set; }
    }

    public enum EWarrantyStatus
    {
        NotSet,
        InWarranty,
        OutOfWarranty,
        PartiallyProvisioned,
        Provisioned,
        Expired,
        Unprovisioned,
        Unknown,
        Invalid,
        DeviceNotFound
    }

    public enum EServiceRequestType
    {
        External,
        Internal
    }

    public enum EAppSetting
    {
        RegisterStatus,
        ServiceNotStartedTimeStamp
    }
}
