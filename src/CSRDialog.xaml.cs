/*
 * Shows a window where the user picks a country, an RSA signature algorithm and a key size for a
 * certificate signing request, and hands these to Main as codes rather than display text. Each
 * combo box is bound to a display array, and a parallel public array maps the selected index to
 * the value Main needs, so the two arrays of each pair must stay the same length and order. Create
 * calls main.newCSR while the window is still open, then closes it. Every way of closing ends in
 * Window_Closed, which clears main's reference to this dialog and has Main recheck its state.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DRAVAREL
{
    /// <summary>
    /// Interaction logic for CSRDialog.xaml
    /// </summary>
    public partial class CSRDialog : Window
    {
        /// <summary>
        /// The Main window that opened this dialog; it is asked to build the CSR and is told when
        /// the dialog goes away.
        /// </summary>
        Main main;

        /// <summary>
        /// Country names as cmb_Country shows them, in the same order as codes.
        /// </summary>
        string[] countries =
        {
            "Afghanistan", "Åland Islands", "Albania", "Algeria",
            "American Samoa", "Andorra", "Angola", "Anguilla",
            "Antarctica", "Antigua and Barbuda", "Argentina", "Armenia",
            "Aruba", "Australia", "Austria", "Azerbaijan",
            "Bahamas", "Bahrain", "Bangladesh", "Barbados",
            "Belarus", "Belgium", "Belize", "Benin",
            "Bermuda", "Bhutan", "Bolivia", "Bonaire, Sint Eustatius and Saba",
            "Bosnia and Herzegovina", "Botswana", "Bouvet Island", "Brazil",
            "British Indian Ocean Territory", "Brunei Darussalam", "Bulgaria", "Burkina Faso",
            "Burundi", "Cabo Verde", "Cambodia", "Cameroon",
            "Canada", "Cayman Islands", "Central African Republic", "Chad",
            "Chile", "China", "Christmas Island", "Cocos (Keeling) Islands",
            "Colombia", "Comoros", "Congo", "Congo, Democratic Republic of the",
            "Cook Islands", "Costa Rica", "Côte d'Ivoire", "Croatia",
            "Cuba", "Curaçao", "Cyprus", "Czechia",
            "Denmark", "Djibouti", "Dominica", "Dominican Republic",
            "Ecuador", "Egypt", "El Salvador", "Equatorial Guinea",
            "Eritrea", "Estonia", "Eswatini", "Ethiopia",
            "Falkland Islands (Malvinas)", "Faroe Islands", "Fiji", "Finland",
            "France", "French Guiana", "French Polynesia", "French Southern Territories",
            "Gabon", "Gambia", "Georgia", "Germany",
            "Ghana", "Gibraltar", "Greece", "Greenland",
            "Grenada", "Guadeloupe", "Guam", "Guatemala",
            "Guernsey", "Guinea", "Guinea-Bissau", "Guyana",
            "Haiti", "Heard Island and McDonald Islands", "Holy See", "Honduras",
            "Hong Kong", "Hungary", "Iceland", "India",
            "Indonesia", "Iran", "Iraq", "Ireland",
            "Isle of Man", "Israel", "Italy", "Jamaica",
            "Japan", "Jersey", "Jordan", "Kazakhstan",
            "Kenya", "Kiribati", "Korea, Democratic People's Republic of", "Korea, Republic of",
            "Kuwait", "Kyrgyzstan", "Lao People's Democratic Republic", "Latvia",
            "Lebanon", "Lesotho", "Liberia", "Libya",
            "Liechtenstein", "Lithuania", "Luxembourg", "Macao",
            "Madagascar", "Malawi", "Malaysia", "Maldives",
            "Mali", "Malta", "Marshall Islands", "Martinique",
            "Mauritania", "Mauritius", "Mayotte", "Mexico",
            "Micronesia", "Moldova", "Monaco", "Mongolia",
            "Montenegro", "Montserrat", "Morocco", "Mozambique",
            "Myanmar", "Namibia", "Nauru", "Nepal",
            "Netherlands", "New Caledonia", "New Zealand", "Nicaragua",
            "Niger", "Nigeria", "Niue", "Norfolk Island",
            "North Macedonia", "Northern Mariana Islands", "Norway", "Oman",
            "Pakistan", "Palau", "Palestine, State of", "Panama",
            "Papua New Guinea", "Paraguay", "Peru", "Philippines",
            "Pitcairn", "Poland", "Portugal", "Puerto Rico",
            "Qatar", "Réunion", "Romania", "Russian Federation",
            "Rwanda", "Saint Barthélemy", "Saint Helena, Ascension and Tristan da Cunha", "Saint Kitts and Nevis",
            "Saint Lucia", "Saint Martin (French part)", "Saint Pierre and Miquelon", "Saint Vincent and the Grenadines",
            "Samoa", "San Marino", "Sao Tome and Principe", "Saudi Arabia",
            "Senegal", "Serbia", "Seychelles", "Sierra Leone",
            "Singapore", "Sint Maarten (Dutch part)", "Slovakia", "Slovenia",
            "Solomon Islands", "Somalia", "South Africa", "South Georgia and the South Sandwich Islands",
            "South Sudan", "Spain", "Sri Lanka", "Sudan",
            "Suriname", "Svalbard and Jan Mayen", "Sweden", "Switzerland",
            "Syrian Arab Republic", "Taiwan", "Tajikistan", "Tanzania",
            "Thailand", "Timor-Leste", "Togo", "Tokelau",
            "Tonga", "Trinidad and Tobago", "Tunisia", "Türkiye",
            "Turkmenistan", "Turks and Caicos Islands", "Tuvalu", "Uganda",
            "Ukraine", "United Arab Emirates", "United Kingdom", "United States",
            "United States Minor Outlying Islands", "Uruguay", "Uzbekistan", "Vanuatu",
            "Venezuela", "Viet Nam", "Virgin Islands (British)", "Virgin Islands (U.S.)",
            "Wallis and Futuna", "Western Sahara", "Yemen", "Zambia",
            "Zimbabwe"
        };

        /// <summary>
        /// ISO 3166-1 alpha-2 codes, one for each entry of countries.
        /// </summary>
        public string[] codes =
        {
            "AF", "AX", "AL", "DZ", "AS", "AD", "AO", "AI", "AQ", "AG", "AR", "AM", "AW", "AU", "AT", "AZ",
            "BS", "BH", "BD", "BB", "BY", "BE", "BZ", "BJ", "BM", "BT", "BO", "BQ", "BA", "BW", "BV", "BR",
            "IO", "BN", "BG", "BF", "BI", "CV", "KH", "CM", "CA", "KY", "CF", "TD", "CL", "CN", "CX", "CC",
            "CO", "KM", "CG", "CD", "CK", "CR", "CI", "HR", "CU", "CW", "CY", "CZ", "DK", "DJ", "DM", "DO",
            "EC", "EG", "SV", "GQ", "ER", "EE", "SZ", "ET", "FK", "FO", "FJ", "FI", "FR", "GF", "PF", "TF",
            "GA", "GM", "GE", "DE", "GH", "GI", "GR", "GL", "GD", "GP", "GU", "GT", "GG", "GN", "GW", "GY",
            "HT", "HM", "VA", "HN", "HK", "HU", "IS", "IN", "ID", "IR", "IQ", "IE", "IM", "IL", "IT", "JM",
            "JP", "JE", "JO", "KZ", "KE", "KI", "KP", "KR", "KW", "KG", "LA", "LV", "LB", "LS", "LR", "LY",
            "LI", "LT", "LU", "MO", "MG", "MW", "MY", "MV", "ML", "MT", "MH", "MQ", "MR", "MU", "YT", "MX",
            "FM", "MD", "MC", "MN", "ME", "MS", "MA", "MZ", "MM", "NA", "NR", "NP", "NL", "NC", "NZ", "NI",
            "NE", "NG", "NU", "NF", "MK", "MP", "NO", "OM", "PK", "PW", "PS", "PA", "PG", "PY", "PE", "PH",
            "PN", "PL", "PT", "PR", "QA", "RE", "RO", "RU", "RW", "BL", "SH", "KN", "LC", "MF", "PM", "VC",
            "WS", "SM", "ST", "SA", "SN", "RS", "SC", "SL", "SG", "SX", "SK", "SI", "SB", "SO", "ZA", "GS",
            "SS", "ES", "LK", "SD", "SR", "SJ", "SE", "CH", "SY", "TW", "TJ", "TZ", "TH", "TL", "TG", "TK",
            "TO", "TT", "TN", "TR", "TM", "TC", "TV", "UG", "UA", "AE", "GB", "US", "UM", "UY", "UZ", "VU",
            "VE", "VN", "VG", "VI", "WF", "EH", "YE", "ZM", "ZW"
        };

        /// <summary>
        /// Display names for cmb_Algs; the same index in algCodes gives the code returned, e.g.
        /// index 2 "SHA-384 with RSA" gives "SHA384WITHRSA".
        /// </summary>
        string[] algorithms = { "SHA-1 with RSA", "SHA-256 with RSA", "SHA-384 with RSA", "SHA-512 with RSA" };

        /// <summary>
        /// BouncyCastle signature algorithm names, one for each entry of algorithms.
        /// </summary>
        public string[] algCodes = { "SHA1WITHRSA", "SHA256WITHRSA", "SHA384WITHRSA", "SHA512WITHRSA" };

        /// <summary>
        /// Serves both as the items shown and as the values returned, so no second table is needed
        /// for key sizes.
        /// </summary>
        int[] keySizes = { 2048, 3072, 4096 };

        /// <summary>
        /// The country starts unselected, so that it has to be chosen. The algorithm and key size
        /// start at SHA-256 and 2048 bits.
        /// </summary>
        public CSRDialog(Main m)
        {
            // Creates the XAML controls, so it has to run before any cmb_ field is used below.
            InitializeComponent();
            main = m;
            // The array itself is the source, so SelectedIndex is an index into countries and
            // therefore into codes.
            cmb_Country.ItemsSource = countries;
            cmb_Algs.ItemsSource = algorithms;
            // Index 1 preselects "SHA-256 with RSA", which getSelectedAlgorithm turns into
            // "SHA256WITHRSA".
            cmb_Algs.SelectedIndex = 1;
            cmb_KeySize.ItemsSource = keySizes;
            // Index 0 preselects 2048 bits.
            cmb_KeySize.SelectedIndex = 0;
        }

        /// <summary>
        /// Maps the selected row to its two-letter code, e.g. "Albania" at index 2 gives "AL". With
        /// no country chosen SelectedIndex is -1, so this returns null and the caller has to handle
        /// that case.
        /// </summary>
        public string getSelectedCountryCode()
        {
            if (cmb_Country.SelectedIndex < 0) return null;
            return codes[cmb_Country.SelectedIndex];
        }

        /// <summary>
        /// Reads algCodes at the selected index; the constructor's preselection means an algorithm
        /// is chosen from the start.
        /// </summary>
        public string getSelectedAlgorithm()
        {
            return algCodes[cmb_Algs.SelectedIndex];
        }

        /// <summary>
        /// Returns the number itself, e.g. index 2 gives 4096.
        /// </summary>
        public int getSelectedKeySize()
        {
            return keySizes[cmb_KeySize.SelectedIndex];
        }

        /// <summary>
        /// Closes only after newCSR, because newCSR reads the fields of this window.
        /// </summary>
        private void btn_Create_Click(object sender, RoutedEventArgs e)
        {
            main.newCSR();
            // Raises Closed, so Window_Closed runs after newCSR has finished.
            Close();
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel does nothing beyond closing; Main only learns of it through Window_Closed.
            Close();
        }

        /// <summary>
        /// Runs on every close path, whether Create, Cancel or the title bar, so main never keeps a
        /// reference to a closed dialog.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Cleared before checkActiveStatus is called, so that call already runs with no dialog
            // set.
            main.CSRDialog = null;
            main.checkActiveStatus();
        }
    }
}
