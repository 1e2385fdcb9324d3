/*
 * Extends IDevice with what communication code needs per device: a settable semaphore, version
 * strings with nullable decimal forms, a parameter list, registration and alarm state, and an
 * announcement event.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RenneZa.Device.Common
{
    public interface ISupportedDevice : IDevice
    {
        SemaphoreSlim DeviceSemaphore { get; set; }
        bool IsRebootRequired {get; set;}
        decimal? MiddlewareVersionDecimal { get;}
        decimal? FirmwareVersionDecimal {get;}
        RegistrationStatus RegistrationStatus {get;}
        event Action<AnnouncementStatus> OnAnnouncementReceived;
        bool IsAlarmNotified { get; set; }
        List<IAppParameter> Parameters { get; set; }
        /// <summary>
        /// The new modifier hides IDevice's UnformattedMACAddress with a settable member; code
        /// holding a plain IDevice reference reaches the hidden one instead.
        /// </summary>
        new string UnformattedMACAddress { get; set; }
        string FirmwareName { get; set; }
        string FirmwareVersion { get; set; }
        string MiddlewareVersion { get; set; }
        byte? ProductCode{ get; set; }
    }
}
