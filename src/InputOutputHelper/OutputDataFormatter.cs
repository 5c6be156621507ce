using System;
using System.Globalization;
using System.Linq;

namespace InputOutputHelper
{
    public class OutputDataFormatter
    {
        private readonly OutputFormatParameters _parameters;

        public OutputDataFormatter(OutputFormatParameters parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Writes the values as one line, joined by ValueDelimiter in the invariant culture; a null
        /// value is an empty field.
        /// </summary>
        /// <param name="values">Values to write.</param>
        /// <param name="endLine">True to end the line with a new line.</param>
        public string Format(double?[] values, bool endLine)
        {
            var line = string.Join(_parameters.ValueDelimiter,
                values.Select(value => value.HasValue ? value.Value.ToString("R", CultureInfo.InvariantCulture) : string.Empty));
            return endLine ? line + Environment.NewLine : line;
        }
    }
}
