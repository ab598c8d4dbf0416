/*
 * Describes the device that sends payloads, with JSON names fixed by attributes. Equality is by
 * value over its three fields, so two units built for the same machine compare equal.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>The device a payload comes from ("unit" in every payload).</summary>
    public class Unit
    {
        [JsonProperty("SerialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("EventCountryCode")]
        public string EventCountryCode { get; set; }

        [JsonProperty("Uuid")]
        public string Uuid { get; set; }

        /// <summary>This machine: its name, the current region and a machine-derived id.</summary>
        public static Unit CreateDefault()
        {
            // The Uuid is the MD5 hash of the machine name followed by the OS version string.
            // MD5's 16 bytes fill the Guid exactly, so the same machine and OS version always give
            // the same id, and a new OS version gives a new one.
            return new Unit
            {
                SerialNumber = Environment.MachineName,
                EventCountryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName,
                Uuid = new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + Environment.OSVersion))).ToString()
            };
        }

        public override bool Equals(object obj)
        {
            var other = obj as Unit;
            // Fields are compared with string equality, so a null field matches only null.
            return other != null && other.SerialNumber == SerialNumber && other.EventCountryCode == EventCountryCode && other.Uuid == Uuid;
        }

        public override int GetHashCode()
        {
            // Null fields concatenate as empty text. Units that split the same text differently
            // share a hash, and Equals still tells them apart.
            return (SerialNumber + EventCountryCode + Uuid).GetHashCode();
        }
    }
}
