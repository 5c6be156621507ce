namespace InputOutputHelper
{
    public class OutputFormatParameters
    {
        /// <summary>
        /// Separates the values of one line.
        /// </summary>
        public string ValueDelimiter { get; set; } = ";";
    }
}
