namespace App.Licensing
{
    /// <summary>
    /// Constants shared by the filter engine and the external event handler.
    /// </summary>
    public static class GeometryDataExtractor
    {
        public const string ThousandsSeparator = ",";

        public const string ExternalEventName = "Model Explorer action";
    }
}
