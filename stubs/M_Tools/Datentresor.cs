// Stand-in für den Datentresor des Werkzeugkastens M_Tools: verschlüsselt Daten mit dem Datenschlüssel der Lizenz
// und, wenn eines gesetzt ist, einem Kennwort (AES-256 im CBC-Modus mit HMAC-SHA256, der Schlüssel über PBKDF2 aus
// beiden abgeleitet). Aufbau: Kennung "DT1", ein Byte für "mit Kennwort", 16 Bytes Fingerabdruck des Datenschlüssels,
// 16 Bytes Salz, 16 Bytes IV, der Geheimtext und zuletzt 32 Bytes Prüfsumme.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace M_Tools
{
    /// <summary>Das Kennwort passt nicht zum Datenbereich.</summary>
    public class FalschesKennwortException : Exception
    {
        public FalschesKennwortException() : base("Das Kennwort stimmt nicht.") { }
    }

    public static class Datentresor
    {
        private static readonly byte[] Kennung = Encoding.ASCII.GetBytes("DT1");
        private const int Kopf = 3 + 1 + 16 + 16 + 16;
        private const int Pruefsumme = 32;

        /// <summary>Gehört der Datenbereich zu diesem Datenschlüssel?</summary>
        public static bool GehoertZu(byte[] verschluesselt, byte[] datenschluessel)
        {
            return Gueltig(verschluesselt) && verschluesselt.Skip(4).Take(16).SequenceEqual(Fingerabdruck(datenschluessel));
        }

        public static bool BrauchtKennwort(byte[] verschluesselt)
        {
            return Gueltig(verschluesselt) && verschluesselt[3] == 1;
        }

        public static byte[] Verschluesseln(byte[] klartext, byte[] datenschluessel, string kennwort)
        {
            bool mitKennwort = !string.IsNullOrEmpty(kennwort);
            byte[] salz = Zufall(16);
            using (var aes = Aes.Create())
            {
                byte[] schluessel = Ableiten(datenschluessel, kennwort, salz);
                aes.Key = schluessel.Take(32).ToArray();
                aes.IV = Zufall(16);
                var ergebnis = new MemoryStream();
                ergebnis.Write(Kennung, 0, 3);
                ergebnis.WriteByte(mitKennwort ? (byte)1 : (byte)0);
                ergebnis.Write(Fingerabdruck(datenschluessel), 0, 16);
                ergebnis.Write(salz, 0, 16);
                ergebnis.Write(aes.IV, 0, 16);
                using (var verschluesseler = aes.CreateEncryptor())
                {
                    byte[] geheim = verschluesseler.TransformFinalBlock(klartext, 0, klartext.Length);
                    ergebnis.Write(geheim, 0, geheim.Length);
                }
                byte[] bisher = ergebnis.ToArray();
                using (var hmac = new HMACSHA256(schluessel.Skip(32).ToArray()))
                {
                    return bisher.Concat(hmac.ComputeHash(bisher)).ToArray();
                }
            }
        }

        /// <summary>Entschlüsselt; ein falsches oder fehlendes Kennwort wirft <see cref="FalschesKennwortException"/>.</summary>
        public static byte[] Entschluesseln(byte[] verschluesselt, byte[] datenschluessel, string kennwort)
        {
            if (!GehoertZu(verschluesselt, datenschluessel)) throw new CryptographicException("Die Daten gehören zu einem anderen Schlüssel.");
            if (!BrauchtKennwort(verschluesselt)) kennwort = null;
            byte[] schluessel = Ableiten(datenschluessel, kennwort, verschluesselt.Skip(20).Take(16).ToArray());
            int ende = verschluesselt.Length - Pruefsumme;
            using (var hmac = new HMACSHA256(schluessel.Skip(32).ToArray()))
            {
                if (!hmac.ComputeHash(verschluesselt, 0, ende).SequenceEqual(verschluesselt.Skip(ende)))
                {
                    if (BrauchtKennwort(verschluesselt)) throw new FalschesKennwortException();
                    throw new CryptographicException("Die Daten sind beschädigt.");
                }
            }
            using (var aes = Aes.Create())
            {
                aes.Key = schluessel.Take(32).ToArray();
                aes.IV = verschluesselt.Skip(36).Take(16).ToArray();
                using (var entschluesseler = aes.CreateDecryptor())
                {
                    return entschluesseler.TransformFinalBlock(verschluesselt, Kopf, ende - Kopf);
                }
            }
        }

        private static bool Gueltig(byte[] verschluesselt)
        {
            return verschluesselt != null && verschluesselt.Length >= Kopf + Pruefsumme && verschluesselt.Take(3).SequenceEqual(Kennung);
        }

        private static byte[] Fingerabdruck(byte[] datenschluessel)
        {
            using (var hmac = new HMACSHA256(datenschluessel ?? new byte[0]))
            {
                return hmac.ComputeHash(Encoding.ASCII.GetBytes("Datentresor")).Take(16).ToArray();
            }
        }

        // 32 Bytes für AES, 32 für die Prüfsumme.
        private static byte[] Ableiten(byte[] datenschluessel, string kennwort, byte[] salz)
        {
            byte[] geheimnis = (datenschluessel ?? new byte[0]).Concat(Encoding.UTF8.GetBytes(kennwort ?? string.Empty)).ToArray();
            using (var ableitung = new Rfc2898DeriveBytes(geheimnis, salz, 10000))
            {
                return ableitung.GetBytes(64);
            }
        }

        private static byte[] Zufall(int laenge)
        {
            byte[] werte = new byte[laenge];
            using (var zufall = RandomNumberGenerator.Create()) zufall.GetBytes(werte);
            return werte;
        }
    }
}
