/*
 * Lists the event ids for Windows event log entries as one enum, numbered upward from 1000 in
 * declaration order.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// Event ids written with Windows event log entries. Nothing fixes their numbers, so they are
    /// sequential from 1000, generic codes first.
    /// </summary>
    public enum WindowsEventCodes
    {
        WINDOWS_EVENT_GENERIC_INFO = 1000,
        /// <summary>
        /// An unassigned member takes the previous value plus one, so this is 1001 and
        /// GENERIC_ERROR is 1002.
        /// </summary>
        WINDOWS_EVENT_GENERIC_WARNING,
        WINDOWS_EVENT_GENERIC_ERROR,
        WINDOWS_EVENT_ERROR_PROVIDER_PROCESS,
        WINDOWS_EVENT_ERROR_PROVIDER_NOT_RESPONDING,
        WINDOWS_EVENT_ERROR_PROVIDER_EXCEPTION,
        WINDOWS_EVENT_ERROR_HASH_WARNING,
        /// <summary>
        /// This member is 1007. Inserting a member above the last one shifts every id after it.
        /// </summary>
        FailedLoadingFile,
        UNAUTHORIZED,
        TRANSFER_ERROR,
        RETRY_FILE_TAMPERED,
        ERROR_COPYING_FILE,
        WRONG_DEVICE_DEFINITION,
        TA_SUBMISSION_FAILURE_PUT_TO_KINESIS,
        TA_SUBMISSION_FAILURE_PUT_TO_KINESIS_PARSE_FAILED,
        TransferSuccessViaFirstRetry,
        TransferFailureViaAllRetry,
        TransferFailAfterAllRetry,
        SuccessOnRetryAfterFailingOnFirstAttempt,
        SkippingPutRecordForAllTheProxyUrlsBecauseSameExceptionWillRepeat,
        PolicyZeroNetworkFailure,
        TechpulseDevice,
        TechpulseServiceTokenPresent,
        TechpulseServiceTokenNotPresent,
        DaasIsEnrolledAndWeHaveReceivedTheAuthTokenFromTAI,
        DaasIsEnrolledButAuthTokenNotReceived,
        /// <summary>
        /// The last member, 1026.
        /// </summary>
        ClientIsNotDaasEnrolledAndAuthTokenIsNotAvailable
    }
}
