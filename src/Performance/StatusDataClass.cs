namespace IXVEVO.TouchpointAnalyticsClient.API.Performance
{
    using System;
    using Commons.Objects;
    using Commons.Objects.Attributes;
    using Newtonsoft.Json;

    /// <summary>
    /// Data class to store the status log info
    /// </summary>
    [DataClassKey("7.23")]
    public class StatusDataClass : DataClass
    {

        /// <summary>
        /// Data class version
        /// </summary>
        public override string ClassVersion
        {
            // ClassVersion is the first field of ToString output.
            get
            {
                return "1.0";
            }
        }


        /// <summary>
        /// Gets or sets DateTime of this information
        /// </summary>
        public override DateTime DateTime
        {
            // DateTime is not part of Equals or GetHashCode, so records taken at different times
            // with the same measurements compare equal.
            get;
            set;
        }

        /// <summary>
        /// Size of the ProgramData folder for Touchpoint Analytics Client, this will include size of Logs and History directories but not the debug information
        /// </summary>
        [JsonProperty("1")]
        public double ProgramDataFolderSize { get; set; }

        /// <summary>
        /// Size of the Data directory in the transfer interface folder in ProgramData (should stay close to zero as data is removed after transmission)
        /// </summary>
        [JsonProperty("2")]
        public double TransferInterfaceFolderSize { get; set; }

        /// <summary>
        /// Size of the History directory in ProgramData (includes both the *.hist and the *.json files)
        /// </summary>
        [JsonProperty("3")]
        public double HistoryFolderSize { get; set; }

        /// <summary>
        /// Size of the Logs directory in ProgramData
        /// </summary>
        [JsonProperty("4")]
        public double LogsFolderSize { get; set; }

        /// <summary>
        /// Number of providers run in the last hour, this restarts at 0 after 24h of no providers being run and the start of the Client service or after restarting of the service if the provider was run in the last 24h
        /// </summary>
        [JsonProperty("5")]
        public int ProvidersRun { get; set; }

        /// <summary>
        /// Running time of the providers that were run in the last hour, this restarts at 0 after 24h of no providers being run and the start of the Client service or after restarting of the service if the provider was run in the last 24h
        /// </summary>
        [JsonProperty("6")]
        public long ProvidersElapsedTime { get; set; }

        /// <summary>
        /// Maximum CPU usage observed for the Client service during execution of providers, measured in percentage of total CPU available
        /// </summary>
        [JsonProperty("7")]
        public double? PeakCpuUsage { get; set; }

        /// <summary>
        /// Average CPU usage observed for the Client service during execution of providers, measured in percentage of total CPU available
        /// </summary>
        [JsonProperty("8")]
        public double? AverageCpuUsage { get; set; }

        /// <summary>
        /// Maximum memory usage observed for the Client service during execution of providers, measured in percentage of total memory available
        /// </summary>
        [JsonProperty("9")]
        public double? PeakMemoryUsage { get; set; }

        /// <summary>
        /// Average memory usage observed for the Client service during execution of providers, measured in percentage of total memory available
        /// </summary>
        [JsonProperty("10")]
        public double? AverageMemoryUsage { get; set; }

        /// <summary>
        /// Maximum amount of data being read from storage by the Client service during execution of providers, measured in KB/sec
        /// </summary>
        [JsonProperty("11")]
        public double? PeakIORead { get; set; }

        /// <summary>
        /// Average amount of data being read from storage by the Client service during execution of providers, measured in KB/sec
        /// </summary>
        [JsonProperty("12")]
        public double? AverageIORead { get; set; }

        /// <summary>
        /// Maximum amount of data being written to storage by the Client service during execution of providers, measured in KB/sec
        /// </summary>
        [JsonProperty("13")]
        public double? PeakIOWrite { get; set; }

        /// <summary>
        /// Average amount of data being written to storage by the Client service during execution of providers, measured in KB/sec
        /// </summary>
        [JsonProperty("14")]
        public double? AverageIOWrite { get; set; }

        /// <summary>
        /// Prints comma-separated values of this object
        /// </summary>
        /// <returns>values of this object</returns>
        public override string ToString()
        {
            // Nullable values print as empty text when null, for example "1.0, 12.5, 0, 3, 2, 4,
            // 900, , , , ". Only some of the measured fields are printed.
            return ClassVersion + ", " + ProgramDataFolderSize + ", " + TransferInterfaceFolderSize + ", " + HistoryFolderSize + ", " + LogsFolderSize + ", " +
                ProvidersRun + ", " + ProvidersElapsedTime + ", " + AverageCpuUsage + ", " + AverageMemoryUsage + ", " + AverageIORead + ", " + AverageIOWrite;
        }

        /// <summary>
        /// Tells whether this object is equivalent to other object
        /// </summary>
        /// <param name="other">other object</param>
        /// <returns>true if this object is equivalent to other object, false otherwise</returns>
        protected bool Equals(StatusDataClass other)
        {
            // Equality covers every measured field except ClassVersion and DateTime. Nullable
            // Equals treats two nulls as equal.
            return ProgramDataFolderSize.Equals(other.ProgramDataFolderSize) &&
                TransferInterfaceFolderSize.Equals(other.TransferInterfaceFolderSize) && HistoryFolderSize.Equals(other.HistoryFolderSize) && LogsFolderSize.Equals(other.LogsFolderSize) &&
                ProvidersRun == other.ProvidersRun && ProvidersElapsedTime == other.ProvidersElapsedTime && PeakCpuUsage.Equals(other.PeakCpuUsage) &&
                AverageCpuUsage.Equals(other.AverageCpuUsage) && PeakMemoryUsage.Equals(other.PeakMemoryUsage) && AverageMemoryUsage.Equals(other.AverageMemoryUsage) &&
                PeakIORead.Equals(other.PeakIORead) && AverageIORead.Equals(other.AverageIORead) && PeakIOWrite.Equals(other.PeakIOWrite) && AverageIOWrite.Equals(other.AverageIOWrite);
        }

        /// <summary>
        /// Tells whether this object is equals to other object or not
        /// </summary>
        /// <param name="obj">other object</param>
        /// <returns>true if this object is equals to other object, false otherwise</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Exact type matching keeps a subclass instance from equalling a base instance.
            return obj.GetType() == GetType() && Equals((StatusDataClass)obj);
        }

        /// <summary>
        /// Returns this object's hash code
        /// </summary>
        /// <returns>hash code</returns>
        public override int GetHashCode()
        {
            // unchecked lets the multiply by 397 wrap on overflow instead of throwing. This hash
            // must use the same fields as Equals.
            unchecked
            {
                var hashCode = ProgramDataFolderSize.GetHashCode();
                hashCode = (hashCode * 397) ^ TransferInterfaceFolderSize.GetHashCode();
                hashCode = (hashCode * 397) ^ HistoryFolderSize.GetHashCode();
                hashCode = (hashCode * 397) ^ LogsFolderSize.GetHashCode();
                // ProvidersRun is an int, so it is mixed in directly without GetHashCode.
                hashCode = (hashCode * 397) ^ ProvidersRun;
                hashCode = (hashCode * 397) ^ ProvidersElapsedTime.GetHashCode();
                // A null nullable hashes to 0.
                hashCode = (hashCode * 397) ^ PeakCpuUsage.GetHashCode();
                hashCode = (hashCode * 397) ^ AverageCpuUsage.GetHashCode();
                hashCode = (hashCode * 397) ^ PeakMemoryUsage.GetHashCode();
                hashCode = (hashCode * 397) ^ AverageMemoryUsage.GetHashCode();
                hashCode = (hashCode * 397) ^ PeakIORead.GetHashCode();
                hashCode = (hashCode * 397) ^ AverageIORead.GetHashCode();
                hashCode = (hashCode * 397) ^ PeakIOWrite.GetHashCode();
                hashCode = (hashCode * 397) ^ AverageIOWrite.GetHashCode();
                return hashCode;
            }
        }
    }
}
