namespace DistributionServer
{
    /// <summary>
    /// The outcome of an OCR call: success, or the message of its failure.
    /// </summary>
    public class ErrorDetail
    {
        public bool bIsSuccess { get; set; } = true;
        public string strErrorMessage { get; set; }
    }
}
