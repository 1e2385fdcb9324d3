using RenneZa.Device.Common;
using System;

namespace RenneZa.Device.MK64
{
    /// <summary>
    /// Exception type that holds information in regards to the mismatch responses from the bluetooth device, when compared to the request.
    /// </summary>
    public class BLEMismatchResponseException : Exception
    {
        public BLEMismatchResponseException(BLEGenericResponse actual, BLEGenericResponse expected)
            : base($"BLE response {actual} when {expected} was expected")
        {
            Response = actual;
        }

        /// <summary>
        /// Gets or Sets the response from the last <seealso cref="BLEGenericRequest"/> when this exception was thrown. See <seealso cref="BLEGenericResponse"/>.
        /// </summary>
        public BLEGenericResponse? Response { get; set; }
    }
}
