/*
 * Holds one saved device connection for data-contract serialization: host, port, user and an
 * encrypted password, plus an Id generated as a new GUID and creation and last-use times in UTC.
 */
using System;
using System.Runtime.Serialization;

namespace MP4Manager.App.Models
{
    [DataContract]
    public sealed class DeviceProfile
    {
        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [DataMember]
        public string Name { get; set; } = "";

        [DataMember]
        public string Host { get; set; } = "";

        [DataMember]
        public string Port { get; set; } = "8016";

        [DataMember]
        public string User { get; set; } = "";

        [DataMember]
        public string EncryptedPassword { get; set; } = "";

        [DataMember]
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

        [DataMember]
        public DateTime LastUsedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Falls back to Host when Name is blank or whitespace, so an unnamed profile still shows
        /// as readable text.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Name) ? Host : Name;
        }
    }
}
