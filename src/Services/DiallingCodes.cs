/*
 * Keeps a fixed, read-only list of pairs, each holding a two-letter region code and its dialling
 * code, and formats entries as "ISO +code" labels. DefaultLabel looks up the current Windows
 * region in that list by its ISO key and returns that entry's label, or the GB label when there is
 * no match. DefaultDiallingCode then cuts the code back out of that label. Several entries share a
 * code, such as "+1" or "+7", so a code alone does not identify one country, and lookups go by ISO
 * key. AsReadOnly stops callers from adding or removing entries at run time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Country dialling codes for every selectable country, as (ISO, code) pairs.
    /// <para>Hand-maintained so the app needs no third-party phone-formatting library.</para>
    /// </summary>
    public static class DiallingCodes
    {
        /// <summary>All country dialling codes as (ISO, code) pairs, in order of country name.</summary>
        public static readonly IList<KeyValuePair<string, string>> All =
            new List<KeyValuePair<string, string>>
            {
                P("AF", "+93"),  P("AL", "+355"), P("DZ", "+213"), P("AD", "+376"),
                P("AO", "+244"), P("AG", "+1"),   P("AR", "+54"),  P("AM", "+374"),
                P("AU", "+61"),  P("AT", "+43"),  P("AZ", "+994"), P("BS", "+1"),
                P("BH", "+973"), P("BD", "+880"), P("BB", "+1"),   P("BY", "+375"),
                P("BE", "+32"),  P("BZ", "+501"), P("BJ", "+229"), P("BT", "+975"),
                P("BO", "+591"), P("BA", "+387"), P("BW", "+267"), P("BR", "+55"),
                P("BN", "+673"), P("BG", "+359"), P("BF", "+226"), P("BI", "+257"),
                P("KH", "+855"), P("CM", "+237"), P("CA", "+1"),   P("CV", "+238"),
                P("CF", "+236"), P("TD", "+235"), P("CL", "+56"),  P("CN", "+86"),
                P("CO", "+57"),  P("KM", "+269"), P("CG", "+242"), P("CD", "+243"),
                P("CR", "+506"), P("CI", "+225"), P("HR", "+385"), P("CU", "+53"),
                P("CY", "+357"), P("CZ", "+420"), P("DK", "+45"),  P("DJ", "+253"),
                P("DM", "+1"),   P("DO", "+1"),   P("EC", "+593"), P("EG", "+20"),
                P("SV", "+503"), P("GQ", "+240"), P("ER", "+291"), P("EE", "+372"),
                P("SZ", "+268"), P("ET", "+251"), P("FJ", "+679"), P("FI", "+358"),
                P("FR", "+33"),  P("GA", "+241"), P("GM", "+220"), P("GE", "+995"),
                P("DE", "+49"),  P("GH", "+233"), P("GR", "+30"),  P("GD", "+1"),
                P("GT", "+502"), P("GN", "+224"), P("GW", "+245"), P("GY", "+592"),
                P("HT", "+509"), P("HN", "+504"), P("HK", "+852"), P("HU", "+36"),
                P("IS", "+354"), P("IN", "+91"),  P("ID", "+62"),  P("IR", "+98"),
                P("IQ", "+964"), P("IE", "+353"), P("IL", "+972"), P("IT", "+39"),
                P("JM", "+1"),   P("JP", "+81"),  P("JO", "+962"), P("KZ", "+7"),
                P("KE", "+254"), P("KI", "+686"), P("KW", "+965"), P("KG", "+996"),
                P("LA", "+856"), P("LV", "+371"), P("LB", "+961"), P("LS", "+266"),
                P("LR", "+231"), P("LY", "+218"), P("LI", "+423"), P("LT", "+370"),
                P("LU", "+352"), P("MO", "+853"), P("MG", "+261"), P("MW", "+265"),
                P("MY", "+60"),  P("MV", "+960"), P("ML", "+223"), P("MT", "+356"),
                P("MH", "+692"), P("MR", "+222"), P("MU", "+230"), P("MX", "+52"),
                P("FM", "+691"), P("MD", "+373"), P("MC", "+377"), P("MN", "+976"),
                P("ME", "+382"), P("MA", "+212"), P("MZ", "+258"), P("MM", "+95"),
                P("NA", "+264"), P("NR", "+674"), P("NP", "+977"), P("NL", "+31"),
                P("NZ", "+64"),  P("NI", "+505"), P("NE", "+227"), P("NG", "+234"),
                P("KP", "+850"), P("MK", "+389"), P("NO", "+47"),  P("OM", "+968"),
                P("PK", "+92"),  P("PW", "+680"), P("PS", "+970"), P("PA", "+507"),
                P("PG", "+675"), P("PY", "+595"), P("PE", "+51"),  P("PH", "+63"),
                P("PL", "+48"),  P("PT", "+351"), P("QA", "+974"), P("RO", "+40"),
                P("RU", "+7"),   P("RW", "+250"), P("KN", "+1"),   P("LC", "+1"),
                P("VC", "+1"),   P("WS", "+685"), P("SM", "+378"), P("ST", "+239"),
                P("SA", "+966"), P("SN", "+221"), P("RS", "+381"), P("SC", "+248"),
                P("SL", "+232"), P("SG", "+65"),  P("SK", "+421"), P("SI", "+386"),
                P("SB", "+677"), P("SO", "+252"), P("ZA", "+27"),  P("KR", "+82"),
                P("SS", "+211"), P("ES", "+34"),  P("LK", "+94"),  P("SD", "+249"),
                P("SR", "+597"), P("SE", "+46"),  P("CH", "+41"),  P("SY", "+963"),
                P("TW", "+886"), P("TJ", "+992"), P("TZ", "+255"), P("TH", "+66"),
                P("TL", "+670"), P("TG", "+228"), P("TO", "+676"), P("TT", "+1"),
                P("TN", "+216"), P("TR", "+90"),  P("TM", "+993"), P("TV", "+688"),
                P("UG", "+256"), P("UA", "+380"), P("AE", "+971"), P("GB", "+44"),
                P("US", "+1"),   P("UY", "+598"), P("UZ", "+998"), P("VU", "+678"),
                P("VA", "+379"), P("VE", "+58"),  P("VN", "+84"),  P("YE", "+967"),
                P("ZM", "+260"), P("ZW", "+263"),
            }.AsReadOnly();

        /// <summary>
        /// The ISO code becomes Key and the dialling code becomes Value. Label and DefaultLabel
        /// both depend on that order.
        /// </summary>
        private static KeyValuePair<string, string> P(string iso, string code)
        {
            return new KeyValuePair<string, string>(iso, code);
        }

        /// <summary>Renders an entry exactly as the country dropdown displays it, e.g. "GB +44".</summary>
        public static string Label(KeyValuePair<string, string> entry)
        {
            // A single space joins the two parts, and every code starts with '+', which
            // DefaultDiallingCode searches for. For example, ("GB", "+44") gives "GB +44".
            return entry.Key + " " + entry.Value;
        }

        /// <summary>
        /// The device's own country as a dropdown label, so the default shows the
        /// customer's country rather than an obscure first-sorted one. Falls back to
        /// United Kingdom when the region can't be determined (e.g. InvariantCulture).
        /// </summary>
        public static string DefaultLabel()
        {
            string iso;
            // Any exception here leaves iso null. No key in All is null, so the loop below then
            // finds nothing and the fallback applies.
            try { iso = RegionInfo.CurrentRegion.TwoLetterISORegionName; }
            catch (Exception) { iso = null; }

            // This is a linear scan with ordinal, case-sensitive string equality, and the first
            // matching entry wins. It matches because the keys are upper-case two-letter codes,
            // the same form TwoLetterISORegionName returns.
            foreach (var entry in All)
            {
                if (entry.Key == iso) return Label(entry);
            }
            // The fallback is built directly instead of being looked up in All, so it still works
            // for a region missing from the list.
            return Label(new KeyValuePair<string, string>("GB", "+44"));
        }

        /// <summary>The device's country dialling code, e.g. "+44".</summary>
        public static string DefaultDiallingCode()
        {
            var label = DefaultLabel();
            // The labels always contain '+', since every code in All and the fallback starts with
            // it. For example, "DE +49" puts '+' at index 3, and Substring gives "+49".
            var i = label.IndexOf('+');
            // The "+44" branch is only reached if a label ever lacks '+', and it matches the GB
            // fallback above.
            return i >= 0 ? label.Substring(i) : "+44";
        }
    }
}
