/*
 * Holds a fixed, in-memory table of countries and offers lookups over it. Each entry pairs an
 * English display name, a two-letter code and an international dialling prefix. The static
 * constructor builds the table once, the first time CountryData is touched. Every lookup then
 * scans AllCountries linearly with FirstOrDefault, so the first entry in list order wins. Code and
 * name matches ignore case using ordinal comparison. On a miss, the name lookup returns null, the
 * name-by-code lookup echoes the input code, and the info-by-code lookup tries an entry coded
 * "OTHER".
 */
using System.Collections.Generic;
using System.Linq;

namespace Lanratra.VPN
{
    /// <summary>
    /// A plain mutable holder for one table row; any code can reassign a property after
    /// construction, and the lookups read whatever value is there at call time.
    /// </summary>
    public class CountryInfo
    {
        public string Name { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Kept as text rather than a number because some prefixes carry a hyphenated area part,
        /// e.g. "+1-684". The value is not unique: "+1" belongs to both Canada and United States,
        /// and "+7" to both Kazakhstan and Russia.
        /// </summary>
        public string PhoneCode { get; set; }

        /// <summary>
        /// Stores the three arguments as given, with no trimming, case folding or null check, so
        /// later lookups match against exactly these strings.
        /// </summary>
        public CountryInfo(string name, string code, string phoneCode)
        {
            Name = name;
            Code = code;
            PhoneCode = phoneCode;
        }
    }

    /// <summary>
    /// Static, so the table exists once per application domain and every caller shares the same
    /// list instance.
    /// </summary>
    public static class CountryData
    {
        /// <summary>
        /// The setter is private, but the getter hands out the live List, so an item added or
        /// removed through it changes what every later lookup sees.
        /// </summary>
        public static List<CountryInfo> AllCountries { get; private set; }

        /// <summary>
        /// The runtime runs a static constructor exactly once, before the first access to any
        /// member of the class, so no lookup can see AllCountries unset.
        /// </summary>
        static CountryData()
        {
            // Entries are ordered alphabetically by English name; that order decides which entry
            // FirstOrDefault returns when a key appears more than once.
            AllCountries = new List<CountryInfo>
            {
new CountryInfo("Afghanistan", "AF", "+93"),
new CountryInfo("Albania", "AL", "+355"),
new CountryInfo("Algeria", "DZ", "+213"),
new CountryInfo("American Samoa", "AS", "+1-684"),
new CountryInfo("Andorra", "AD", "+376"),
new CountryInfo("Angola", "AO", "+244"),
new CountryInfo("Anguilla", "AI", "+1-264"),
new CountryInfo("Antarctica", "AQ", "+672"),
new CountryInfo("Antigua and Barbuda", "AG", "+1-268"),
new CountryInfo("Argentina", "AR", "+54"),
new CountryInfo("Armenia", "AM", "+374"),
new CountryInfo("Aruba", "AW", "+297"),
new CountryInfo("Australia", "AU", "+61"),
new CountryInfo("Austria", "AT", "+43"),
new CountryInfo("Azerbaijan", "AZ", "+994"),
new CountryInfo("Bahamas", "BS", "+1-242"),
new CountryInfo("Bahrain", "BH", "+973"),
new CountryInfo("Bangladesh", "BD", "+880"),
new CountryInfo("Barbados", "BB", "+1-246"),
new CountryInfo("Belarus", "BY", "+375"),
new CountryInfo("Belgium", "BE", "+32"),
new CountryInfo("Belize", "BZ", "+501"),
new CountryInfo("Benin", "BJ", "+229"),
new CountryInfo("Bermuda", "BM", "+1-441"),
new CountryInfo("Bhutan", "BT", "+975"),
new CountryInfo("Bolivia", "BO", "+591"),
new CountryInfo("Bosnia and Herzegovina", "BA", "+387"),
new CountryInfo("Botswana", "BW", "+267"),
new CountryInfo("Brazil", "BR", "+55"),
new CountryInfo("British Indian Ocean Territory", "IO", "+246"),
new CountryInfo("British Virgin Islands", "VG", "+1-284"),
new CountryInfo("Brunei", "BN", "+673"),
new CountryInfo("Bulgaria", "BG", "+359"),
new CountryInfo("Burkina Faso", "BF", "+226"),
new CountryInfo("Burundi", "BI", "+257"),
new CountryInfo("Cambodia", "KH", "+855"),
new CountryInfo("Cameroon", "CM", "+237"),
new CountryInfo("Canada", "CA", "+1"),
new CountryInfo("Cape Verde", "CV", "+238"),
new CountryInfo("Cayman Islands", "KY", "+1-345"),
new CountryInfo("Central African Republic", "CF", "+236"),
new CountryInfo("Chad", "TD", "+235"),
new CountryInfo("Chile", "CL", "+56"),
new CountryInfo("China", "CN", "+86"),
new CountryInfo("Christmas Island", "CX", "+61"),
new CountryInfo("Cocos Islands", "CC", "+61"),
new CountryInfo("Colombia", "CO", "+57"),
new CountryInfo("Comoros", "KM", "+269"),
new CountryInfo("Cook Islands", "CK", "+682"),
new CountryInfo("Costa Rica", "CR", "+506"),
new CountryInfo("Croatia", "HR", "+385"),
new CountryInfo("Cuba", "CU", "+53"),
new CountryInfo("Curacao", "CW", "+599"),
new CountryInfo("Cyprus", "CY", "+357"),
new CountryInfo("Czech Republic", "CZ", "+420"),
new CountryInfo("Democratic Republic of the Congo", "CD", "+243"),
new CountryInfo("Denmark", "DK", "+45"),
new CountryInfo("Djibouti", "DJ", "+253"),
new CountryInfo("Dominica", "DM", "+1-767"),
new CountryInfo("Dominican Republic", "DO", "+1-809"),
new CountryInfo("East Timor", "TL", "+670"),
new CountryInfo("Ecuador", "EC", "+593"),
new CountryInfo("Egypt", "EG", "+20"),
new CountryInfo("El Salvador", "SV", "+503"),
new CountryInfo("Equatorial Guinea", "GQ", "+240"),
new CountryInfo("Eritrea", "ER", "+291"),
new CountryInfo("Estonia", "EE", "+372"),
new CountryInfo("Ethiopia", "ET", "+251"),
new CountryInfo("Falkland Islands", "FK", "+500"),
new CountryInfo("Faroe Islands", "FO", "+298"),
new CountryInfo("Fiji", "FJ", "+679"),
new CountryInfo("Finland", "FI", "+358"),
new CountryInfo("France", "FR", "+33"),
new CountryInfo("French Polynesia", "PF", "+689"),
new CountryInfo("Gabon", "GA", "+241"),
new CountryInfo("Gambia", "GM", "+220"),
new CountryInfo("Georgia", "GE", "+995"),
new CountryInfo("Germany", "DE", "+49"),
new CountryInfo("Ghana", "GH", "+233"),
new CountryInfo("Gibraltar", "GI", "+350"),
new CountryInfo("Greece", "GR", "+30"),
new CountryInfo("Greenland", "GL", "+299"),
new CountryInfo("Grenada", "GD", "+1-473"),
new CountryInfo("Guam", "GU", "+1-671"),
new CountryInfo("Guatemala", "GT", "+502"),
new CountryInfo("Guernsey", "GG", "+44-1481"),
new CountryInfo("Guinea", "GN", "+224"),
new CountryInfo("Guinea-Bissau", "GW", "+245"),
new CountryInfo("Guyana", "GY", "+592"),
new CountryInfo("Haiti", "HT", "+509"),
new CountryInfo("Honduras", "HN", "+504"),
new CountryInfo("Hong Kong", "HK", "+852"),
new CountryInfo("Hungary", "HU", "+36"),
new CountryInfo("Iceland", "IS", "+354"),
new CountryInfo("India", "IN", "+91"),
new CountryInfo("Indonesia", "ID", "+62"),
new CountryInfo("Iran", "IR", "+98"),
new CountryInfo("Iraq", "IQ", "+964"),
new CountryInfo("Ireland", "IE", "+353"),
new CountryInfo("Isle of Man", "IM", "+44-1624"),
new CountryInfo("Israel", "IL", "+972"),
new CountryInfo("Italy", "IT", "+39"),
new CountryInfo("Ivory Coast", "CI", "+225"),
new CountryInfo("Jamaica", "JM", "+1-876"),
new CountryInfo("Japan", "JP", "+81"),
new CountryInfo("Jersey", "JE", "+44-1534"),
new CountryInfo("Jordan", "JO", "+962"),
new CountryInfo("Kazakhstan", "KZ", "+7"),
new CountryInfo("Kenya", "KE", "+254"),
new CountryInfo("Kiribati", "KI", "+686"),
new CountryInfo("Kosovo", "XK", "+383"),
new CountryInfo("Kuwait", "KW", "+965"),
new CountryInfo("Kyrgyzstan", "KG", "+996"),
new CountryInfo("Laos", "LA", "+856"),
new CountryInfo("Latvia", "LV", "+371"),
new CountryInfo("Lebanon", "LB", "+961"),
new CountryInfo("Lesotho", "LS", "+266"),
new CountryInfo("Liberia", "LR", "+231"),
new CountryInfo("Libya", "LY", "+218"),
new CountryInfo("Liechtenstein", "LI", "+423"),
new CountryInfo("Lithuania", "LT", "+370"),
new CountryInfo("Luxembourg", "LU", "+352"),
new CountryInfo("Macau", "MO", "+853"),
new CountryInfo("Macedonia", "MK", "+389"),
new CountryInfo("Madagascar", "MG", "+261"),
new CountryInfo("Malawi", "MW", "+265"),
new CountryInfo("Malaysia", "MY", "+60"),
new CountryInfo("Maldives", "MV", "+960"),
new CountryInfo("Mali", "ML", "+223"),
new CountryInfo("Malta", "MT", "+356"),
new CountryInfo("Marshall Islands", "MH", "+692"),
new CountryInfo("Mauritania", "MR", "+222"),
new CountryInfo("Mauritius", "MU", "+230"),
new CountryInfo("Mayotte", "YT", "+262"),
new CountryInfo("Mexico", "MX", "+52"),
new CountryInfo("Micronesia", "FM", "+691"),
new CountryInfo("Moldova", "MD", "+373"),
new CountryInfo("Monaco", "MC", "+377"),
new CountryInfo("Mongolia", "MN", "+976"),
new CountryInfo("Montenegro", "ME", "+382"),
new CountryInfo("Montserrat", "MS", "+1-664"),
new CountryInfo("Morocco", "MA", "+212"),
new CountryInfo("Mozambique", "MZ", "+258"),
new CountryInfo("Myanmar", "MM", "+95"),
new CountryInfo("Namibia", "NA", "+264"),
new CountryInfo("Nauru", "NR", "+674"),
new CountryInfo("Nepal", "NP", "+977"),
new CountryInfo("Netherlands", "NL", "+31"),
new CountryInfo("New Caledonia", "NC", "+687"),
new CountryInfo("New Zealand", "NZ", "+64"),
new CountryInfo("Nicaragua", "NI", "+505"),
new CountryInfo("Niger", "NE", "+227"),
new CountryInfo("Nigeria", "NG", "+234"),
new CountryInfo("Niue", "NU", "+683"),
new CountryInfo("North Korea", "KP", "+850"),
new CountryInfo("Northern Mariana Islands", "MP", "+1-670"),
new CountryInfo("Norway", "NO", "+47"),
new CountryInfo("Oman", "OM", "+968"),
new CountryInfo("Pakistan", "PK", "+92"),
new CountryInfo("Palau", "PW", "+680"),
new CountryInfo("Palestine", "PS", "+970"),
new CountryInfo("Panama", "PA", "+507"),
new CountryInfo("Papua New Guinea", "PG", "+675"),
new CountryInfo("Paraguay", "PY", "+595"),
new CountryInfo("Peru", "PE", "+51"),
new CountryInfo("Philippines", "PH", "+63"),
new CountryInfo("Pitcairn", "PN", "+64"),
new CountryInfo("Poland", "PL", "+48"),
new CountryInfo("Portugal", "PT", "+351"),
new CountryInfo("Puerto Rico", "PR", "+1-787"),
new CountryInfo("Qatar", "QA", "+974"),
new CountryInfo("Republic of the Congo", "CG", "+242"),
new CountryInfo("Reunion", "RE", "+262"),
new CountryInfo("Romania", "RO", "+40"),
new CountryInfo("Russia", "RU", "+7"),
new CountryInfo("Rwanda", "RW", "+250"),
new CountryInfo("Saint Barthelemy", "BL", "+590"),
new CountryInfo("Saint Helena", "SH", "+290"),
new CountryInfo("Saint Kitts and Nevis", "KN", "+1-869"),
new CountryInfo("Saint Lucia", "LC", "+1-758"),
new CountryInfo("Saint Martin", "MF", "+590"),
new CountryInfo("Saint Pierre and Miquelon", "PM", "+508"),
new CountryInfo("Saint Vincent and the Grenadines", "VC", "+1-784"),
new CountryInfo("Samoa", "WS", "+685"),
new CountryInfo("San Marino", "SM", "+378"),
new CountryInfo("Sao Tome and Principe", "ST", "+239"),
new CountryInfo("Saudi Arabia", "SA", "+966"),
new CountryInfo("Senegal", "SN", "+221"),
new CountryInfo("Serbia", "RS", "+381"),
new CountryInfo("Seychelles", "SC", "+248"),
new CountryInfo("Sierra Leone", "SL", "+232"),
new CountryInfo("Singapore", "SG", "+65"),
new CountryInfo("Sint Maarten", "SX", "+1-721"),
new CountryInfo("Slovakia", "SK", "+421"),
new CountryInfo("Slovenia", "SI", "+386"),
new CountryInfo("Solomon Islands", "SB", "+677"),
new CountryInfo("Somalia", "SO", "+252"),
new CountryInfo("South Africa", "ZA", "+27"),
new CountryInfo("South Korea", "KR", "+82"),
new CountryInfo("South Sudan", "SS", "+211"),
new CountryInfo("Spain", "ES", "+34"),
new CountryInfo("Sri Lanka", "LK", "+94"),
new CountryInfo("Sudan", "SD", "+249"),
new CountryInfo("Suriname", "SR", "+597"),
new CountryInfo("Svalbard and Jan Mayen", "SJ", "+47"),
new CountryInfo("Swaziland", "SZ", "+268"),
new CountryInfo("Sweden", "SE", "+46"),
new CountryInfo("Switzerland", "CH", "+41"),
new CountryInfo("Syria", "SY", "+963"),
new CountryInfo("Taiwan", "TW", "+886"),
new CountryInfo("Tajikistan", "TJ", "+992"),
new CountryInfo("Tanzania", "TZ", "+255"),
new CountryInfo("Thailand", "TH", "+66"),
new CountryInfo("Togo", "TG", "+228"),
new CountryInfo("Tokelau", "TK", "+690"),
new CountryInfo("Tonga", "TO", "+676"),
new CountryInfo("Trinidad and Tobago", "TT", "+1-868"),
new CountryInfo("Tunisia", "TN", "+216"),
new CountryInfo("Turkey", "TR", "+90"),
new CountryInfo("Turkmenistan", "TM", "+993"),
new CountryInfo("Turks and Caicos Islands", "TC", "+1-649"),
new CountryInfo("Tuvalu", "TV", "+688"),
new CountryInfo("U.S. Virgin Islands", "VI", "+1-340"),
new CountryInfo("Uganda", "UG", "+256"),
new CountryInfo("Ukraine", "UA", "+380"),
new CountryInfo("United Arab Emirates", "AE", "+971"),
new CountryInfo("United Kingdom", "GB", "+44"),
new CountryInfo("United States", "US", "+1"),
new CountryInfo("Uruguay", "UY", "+598"),
new CountryInfo("Uzbekistan", "UZ", "+998"),
new CountryInfo("Vanuatu", "VU", "+678"),
new CountryInfo("Vatican", "VA", "+379"),
new CountryInfo("Venezuela", "VE", "+58"),
new CountryInfo("Vietnam", "VN", "+84"),
new CountryInfo("Wallis and Futuna", "WF", "+681"),
new CountryInfo("Western Sahara", "EH", "+212"),
new CountryInfo("Yemen", "YE", "+967"),
new CountryInfo("Zambia", "ZM", "+260"),
new CountryInfo("Zimbabwe", "ZW", "+263")
            };
        }

        /// <summary>
        /// Turns a code into a display name. The match ignores case, so "de" and "DE" both yield
        /// "Germany". On a miss the input itself comes back, so "ZZ" yields "ZZ". With null, no
        /// entry's Equals(null, ...) is true, so the result is null as well.
        /// </summary>
        public static string GetCountryNameByCode(string code)
        {
            var country = AllCountries.FirstOrDefault(
                c => c.Code.Equals(code, System.StringComparison.OrdinalIgnoreCase)
            );

            return country?.Name ?? code;
        }

        /// <summary>
        /// An exact name match that ignores case, so "united kingdom" finds the GB entry. There is
        /// no trimming or partial matching: "United Kingdom " with a trailing space returns null,
        /// as does any name not in the table.
        /// </summary>
        public static CountryInfo GetCountryInfoByName(string name)
        {
            return AllCountries.FirstOrDefault(c => 
                c.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlike GetCountryNameByCode, a miss does not echo the input string. Instead this method
        /// returns a fallback CountryInfo, or null when there is none.
        /// </summary>
        public static CountryInfo GetCountryInfoByCode(string code)
        {
            // A null or empty code goes straight to the fallback and skips the scan.
            if (string.IsNullOrEmpty(code))
                return AllCountries.FirstOrDefault(c => c.Code == "OTHER");

            // Uses the same case-insensitive match as the other code lookup, e.g. "us" finds
            // United States.
            var country = AllCountries.FirstOrDefault(c => 
                c.Code.Equals(code, System.StringComparison.OrdinalIgnoreCase));
            
         
            // The fallback compares with == and is therefore case-sensitive. It matches only an
            // entry whose Code is exactly "OTHER", and FirstOrDefault yields null if no such entry
            // exists.
            if (country == null)
                country = AllCountries.FirstOrDefault(c => c.Code == "OTHER");

            return country;
        }


    }
}
