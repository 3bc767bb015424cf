/*
 * Converts TimeSpan values to and from text for a property grid. StundenKonverter shows durations
 * as hours:minutes, or as decimal hours when the static Dezimal switch is on. It offers a
 * 20-minute drop-down and parses typed text through Lesen. UhrzeitKonverter reuses that parsing
 * but always prints hours:minutes and offers no list.
 */
namespace TalraRio.Kern
{
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Uhrzeiten wie den Gleitzeitrahmen zeigt die Eigenschaftentabelle als
    /// Uhrzeit, nicht als Stunden.
    /// </summary>
    public class UhrzeitKonverter : StundenKonverter
    {
        /// <summary>
        /// With no list, the grid shows a plain text box for clock times.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return false;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value,
            Type destinationType)
        {
            // Ignores Dezimal, so a clock time such as 6:00 never shows as 6,00.
            if (destinationType == typeof(string) && value is TimeSpan)
                return Uhrzeit((TimeSpan)value);
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// Stunden in der Eigenschaftentabelle: 20-Minuten-Raster als
    /// Auswahlliste, andere Werte wie 7:42 lassen sich eintippen.
    /// </summary>
    public class StundenKonverter : TypeConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return false;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            List<TimeSpan> werte = new List<TimeSpan>();
            // 0 to 720 minutes in steps of 20 gives 37 entries, from 0:00 to 12:00. Values beyond
            // that or between steps must be typed, which the non-exclusive list allows.
            for (int minuten = 0; minuten <= 720; minuten += 20)
                werte.Add(TimeSpan.FromMinutes(minuten));
            return new StandardValuesCollection(werte);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value,
            Type destinationType)
        {
            if (destinationType == typeof(string) && value is TimeSpan)
                return Text((TimeSpan)value);
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text == null)
                return base.ConvertFrom(context, culture, value);
            TimeSpan zeit;
            // Text that Lesen rejects becomes a FormatException carrying the entry hint; input
            // that is not a string goes to the base converter.
            if (!Lesen(text, out zeit))
                throw new FormatException("Trag die Stunden als 7:40 oder 7,5 ein, zwischen 0:00 und 24:00.");
            return zeit;
        }

        /// <summary>
        /// Ja: die Stunden dezimal zeigen, auf zwei Stellen gerundet,
        /// 7,70 statt 7:42.
        /// </summary>
        public static bool Dezimal { get; set; }

        /// <summary>Die Stunden, wie sie in der Tabelle stehen.</summary>
        public static string Text(TimeSpan zeit)
        {
            // Dezimal is static, so it switches the format for every converter at once. Decimal
            // output has two places and a comma: 7:42 gives 7,70, and 7:40 gives 7,67.
            if (!Dezimal)
                return Uhrzeit(zeit);
            decimal stunden = Math.Round((decimal)zeit.TotalHours, 2);
            return stunden.ToString("0.00", new CultureInfo("de-AT"));
        }

        /// <summary>Die Stunden als Uhrzeit, 7:42.</summary>
        public static string Uhrzeit(TimeSpan zeit)
        {
            // Hours are truncated total hours, so durations of a day or more keep counting: 25
            // hours show as 25:00, not 1:00. Minutes always have two digits.
            return ((int)zeit.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" +
                zeit.Minutes.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>Liest 7:42 oder 7,7; leer heißt 0:00.</summary>
        public static bool Lesen(string text, out TimeSpan zeit)
        {
            zeit = TimeSpan.Zero;
            // Null and blank text count as a valid zero.
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0)
                return true;

            string[] teile = text.Split(':');
            int stunden, minuten;
            // The colon form needs exactly one colon and minutes from 0 to 59. So 7:5 reads as
            // 7:05, while 7:60 fails here and then also fails as a decimal.
            if (teile.Length == 2 && int.TryParse(teile[0], out stunden) &&
                int.TryParse(teile[1], out minuten) && minuten >= 0 && minuten < 60)
                zeit = new TimeSpan(stunden, minuten, 0);
            else
            {
                decimal dezimal;
                // Dots become commas first, so 7.7 and 7,7 both parse under de-AT. Each gives 462
                // minutes, 7:42, after rounding to whole minutes.
                if (!decimal.TryParse(text.Replace('.', ','), NumberStyles.Number, new CultureInfo("de-AT"),
                    out dezimal))
                    return false;
                zeit = TimeSpan.FromMinutes(Math.Round((double)dezimal * 60));
            }
            // Results outside 0 to 24 hours are rejected, so -1:00 and 24:30 fail while 24:00
            // passes.
            return zeit >= TimeSpan.Zero && zeit <= TimeSpan.FromHours(24);
        }
    }
}
