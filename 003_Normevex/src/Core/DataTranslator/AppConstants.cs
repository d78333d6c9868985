namespace Normevex.Core.DataTranslator
{
    /// <summary>
    /// Keys of the measurement asset attributes that the translators read.
    /// </summary>
    public static class AppConstants
    {
        public const string MeasName = "Measurement Type";
        public const string Maximum = "Maximum";
        public const string Minimum = "Minimum";
    }
}
