/*
 * Codes for the NF-e emission type (tpEmis), plus helpers that turn contingency mode names into
 * codes and codes into display names.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NFeSecurity.Core.Domain
{
    public class TpEmis
    {
        /// <summary>
        /// The types listed as needing authorization: normal, SCAN, SVC-AN and SVC-RS.
        /// </summary>
        public static List<string> NeedAut = new List<string> { "1", "3", "6", "7" };

        /// <summary>
        /// These patterns match anywhere in a mode name, and reFS also matches "FS-DA" names.
        /// </summary>
        public static Regex reDPEC = new Regex("[DE]PEC");
        public static Regex reDA = new Regex("FS-DA");
        public static Regex reFS = new Regex("FS");
        public static Regex reSVC = new Regex("SVC-");

        public const string OffLine = "9";

        public const string EPEC = "4";
        public const string FS = "2";
        public const string FSDA = "5";
        public const string SVCAN = "6";
        public const string SVCRS = "7";

        public const string Normal = "1";
        public const string SCAN = "3";

        /// <summary>
        /// Any name containing "FS-DA" gives "5"; every other name gives "2".
        /// </summary>
        public static string GetTpEmisFS(string tipoContingencia)
        {
            return reDA.IsMatch(tipoContingencia) ? FSDA : FS;
        }

        public static string GetTpEmisSVC(string nomeSvc)
        {
            // Only the exact text "SVC-AN" gives "6"; anything else, including null, gives "7".
            return (nomeSvc == "SVC-AN" ? SVCAN : SVCRS);
        }

        public static string GetTpEmisStr(string tpEmis)
        {
            switch (tpEmis)
            {
                case Normal: return "Normal";
                case FS: return "FS";
                case SCAN: return "SCAN";
                case EPEC: return "EPEC";
                case FSDA: return "FS-DA";
                case SVCAN: return "SVC-AN";
                case SVCRS: return "SVC-RS";
                case OffLine: return "Off-Line";
                default:
                    // Unknown codes, including null, display as "-".
                    return "-";
            }
        }
    }
}
