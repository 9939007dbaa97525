using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Liveborn.Debrief.Debrief
{
    /// <summary>
    /// Fills the tokens of a text: each {Name} is replaced by the value of the source's public
    /// property Name (e.g. {FirstVentilationStartSecondsReadable} from a SessionSummary).
    /// A token naming no property is left as it is.
    /// </summary>
    public static class TokenStringFormat
    {
        private static readonly Regex Token = new Regex(@"\{(\w+)\}");

        public static string Format(string text, object source)
        {
            if (text == null)
                return text;

            return Token.Replace(text, match =>
            {
                var property = source.GetType().GetProperty(match.Groups[1].Value);
                if (property == null)
                    return match.Value;
                return Convert.ToString(property.GetValue(source), CultureInfo.CurrentCulture);
            });
        }
    }
}
