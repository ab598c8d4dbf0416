// Stand-in for AWS Kinesis storage: one record put through the loopback server, by the SDK's
// PutRecord or by a gateway PUT.
namespace Stubs
{
    public class Record
    {
        /// <summary>Request path: "/" for SDK PutRecord calls, the gateway path for PUTs.</summary>
        public string Path { get; set; }

        /// <summary>StreamName of an SDK PutRecord; null for gateway PUTs that name none.</summary>
        public string StreamName { get; set; }

        public string PartitionKey { get; set; }

        public byte[] Data { get; set; }
    }
}
