using System;
using Valvavan.SDK.Communication.Workstation;

namespace Valvavan.SDK.Communication.WorkstationEvents
{
    /// <summary>
    /// Represents Valvavan workstation event object
    /// </summary>
    public class WorkstationEvent
    {
        /// <summary>
        /// Version of this class. Used for Json serialization.
        /// </summary>
        public const string ClassVersion = "1.1.0.0";

        /// <summary>
        /// Event version. Should be same as ClassVersion.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Event id (uuid)
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Event date and time in UTC.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Event time zone offset of workstation.
        /// </summary>
        public DateTimeOffset TimeZone { get; set; }

        /// <summary>
        /// Event type
        /// </summary>
        public WorkstationEventType EventId { get; set; }

        /// <summary>
        /// Event severity
        /// </summary>
        public WorkstationEventSeverity Severity { get; set; }

        /// <summary>
        /// Event description
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Id of the workstation where the event ocurred.
        /// </summary>
        public string WorkstationId { get; set; }

        /// <summary>
        /// Windows user who was interacting with workstation when event ocurred.
        /// </summary>
        public string UserSession { get; set; }

        /// <summary>
        /// Workstation session id where event ocurred.
        /// </summary>
        public string WorkstationSessionId { get; set; }

        /// <summary>
        /// Id of the device that was an object of the action.
        /// </summary>
        public string DeviceId { get; set; }
        /// <summary>
        /// Account name.
        /// </summary>
        public string AccountName { get; set; }

        /// <summary>
        /// Account login.
        /// </summary>
        public string AccountLogin { get; set; }
    }
}
