namespace App.Licensing
{
    /// <summary>
    /// Yes/No spellings the filter engine produces and accepts.
    /// </summary>
    public static class BoolValue
    {
        public const string Yes = "Yes";
        public const string No = "No";
        public const string Y = "Y";
        public const string Check = "\u2713";
    }
}
