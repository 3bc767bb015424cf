/*
 * Converts booleans to and from the German words "Ja" and "Nein" and leaves every other case to
 * BooleanConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace TalraRio.Kern
{
    /// <summary>
    /// Zeigt einen Wahrheitswert als Ja oder als Nein.
    /// </summary>
    public class JaNeinKonverter : BooleanConverter
    {
        /// <inheritdoc/>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only a bool value converted to string is rendered as Ja or Nein. Other targets and
            // values keep the base conversion.
            if (destinationType == typeof(string) && value is bool)
                return (bool)value ? "Ja" : "Nein";
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <inheritdoc/>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text != null)
            {
                // The text is trimmed and compared without regard to case in the current culture,
                // so " ja " yields true.
                if (string.Equals(text.Trim(), "Ja", StringComparison.CurrentCultureIgnoreCase))
                    return true;
                if (string.Equals(text.Trim(), "Nein", StringComparison.CurrentCultureIgnoreCase))
                    return false;
            }
            // Any other text and any non-string value are left to BooleanConverter's own parsing.
            return base.ConvertFrom(context, culture, value);
        }
    }
}
