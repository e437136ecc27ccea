using System;

namespace DRAVAREL
{
    /// <summary>
    /// One certificate signing request as entered in CSRDialog, with the PEM request and private
    /// key that Main generates for it. Saved to DRAVAREL.sav by Main.autoSaveCSRS.
    /// </summary>
    [Serializable]
    public class CSR
    {
        public string CN { get; set; }
        public string SAN { get; set; }
        public string Org { get; set; }
        public string OU { get; set; }
        public string Email { get; set; }
        public string Country { get; set; }
        public string Region { get; set; }
        public string City { get; set; }
        public string Address { get; set; }
        public string Postcode { get; set; }
        public string Request { get; set; }
        public string privateKey { get; set; }
    }
}
