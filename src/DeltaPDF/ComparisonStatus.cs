/*
 * Values that record where a comparison stands, from not yet processed to each outcome.
 */
namespace PridaLor.DeltaPDF
{
    public enum ComparisonStatus
    {
        NotProcessed,
        Processing,
        NoDifferences,
        Missing,
        Extra,
        DifferencesDetected,
        DifferentSizes,
        DifferentTypes,
        Error,
        Cancelled,
    }
}
