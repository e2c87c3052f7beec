namespace IxbeRex.Util
{
    public enum OnRetriesExhaustedThrow
    {
        /// <summary>
        /// When retries are exhausted, throws OriginalException 
        /// (if the last thrown Exception was NOT ExceededRetryThresholdException) 
        /// or this will throw ExceededRetryThresholdException (if the last thrown Exception WAS ExceededRetryThresholdException).
        /// </summary>
        OriginalException = 1,

        /// <summary>
        /// When retries are exhausted, throws ExceededRetryThresholdException.
        /// </summary>
        ExceededRetryThresholdException = 2,

        /// <summary>
        /// When retries are exhausted, returns the default value of the call's result.
        /// </summary>
        RETURN_DEFAULT = 3
    }
}
