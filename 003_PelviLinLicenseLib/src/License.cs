/*
 * Parses a license key made of ampersand-separated name=value pairs into a dictionary and checks
 * whether the license is valid. Setting the key clears and refills the dictionary. The getters
 * read named entries and return an empty string, a default date, zero or false when an entry is
 * missing or malformed. Validity requires three things: an expiration date not before the current
 * UTC time, a positive license count, and a checksum matching the SHA-1 hash of the other values
 * plus the private key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace PelviLin.LicenseLib {
    public class License {
        #region Constructors
        /// <summary>
        /// The key goes through the property setter, so pairs are parsed here; the private key is
        /// read only by the checksum check.
        /// </summary>
        public License(string licenceKey, string privatekey) {
            this.LicenceKey = licenceKey;
            PrivateKey = privatekey;
        }

        #endregion

        #region private fields
        private string PrivateKey;
        private string licenceKey;
        #endregion

        #region Protected fields
        protected Dictionary<string, string> LicenseValues = new Dictionary<string, string>();
        #endregion

        #region Methods
        public string LicenceKey {
            get {
                return licenceKey;
            }
            protected set {
                licenceKey = value;
                LicenseValues.Clear();
                try {
                    // A key without '&' leaves the dictionary empty, so even a single pair is not
                    // parsed.
                    if (!string.IsNullOrEmpty(value) && value.Contains("&")) {
                        foreach (var item in value.Split('&')) {
                            // Values are URL-decoded but names are not, so "name=A%20B&serial=7"
                            // gives name "A B" and serial "7". A pair without '=' or a repeated
                            // name throws, and the catch keeps the pairs added before it.
                            var spliited = item.Split('=');
                            LicenseValues.Add(spliited[0], HttpUtility.UrlDecode(spliited[1]));
                        }
                    }
                }
                catch {
                    //Do nothing
                }
            }
        }

        public virtual bool IsValid() {
            return IsExpirationDateValid() && IsUserCountValid() && IsChecksumValid();
        }

        #region Public methodes
        public string GetLicenseOwner() {
            try {
                return LicenseValues["name"];
            } catch {
                return "";
            }
        }
        public string GetSerialNumber() {
            try {
                return LicenseValues["serial"];
            } catch {
                return "";
            }
        }
        public DateTime GetExpirationDate() {
            try {
                // Expects day-month-year, so "31-12-2030" becomes 31 December 2030 at 00:00 UTC.
                var date = LicenseValues["expirationDate"].Split('-');
                var day = int.Parse(date[0]);
                var month = int.Parse(date[1]);
                var year = int.Parse(date[2]);
                return new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);

            } catch {
                //DateTime stil has a value even if eny thing went wrong
                return new DateTime();
            }

        }
       
        public int GetLicenseCount() {
            try {
                // Both spellings are accepted, and "licenscount" wins when both are present.
                if (this.LicenseValues.ContainsKey("licenscount")) {
                    return int.Parse(LicenseValues["licenscount"]);
                } else {
                    return int.Parse(LicenseValues["licensecount"]);
                }
            } catch {
                return 0;
            }
        }
        public bool GetLocalInstallation() {
            try {
                if (LicenseValues.ContainsKey("localinstallation")) {
                    // Any value other than "0" counts as true.
                    return LicenseValues["localinstallation"] != "0";
                }
                return false;
            } catch {
                //Do nothing
                return false;
            }

        }
        #endregion

        #region Protected methodes
        protected bool IsChecksumValid() {
            try {
                var checksum = LicenseValues["checksum"];

                var allString = String.Empty;
                // Values are joined in dictionary enumeration order, with no names or separators.
                for (int i = 0; i < LicenseValues.Count; i++) {
                    var item = LicenseValues.ElementAt(i);
                    if (!item.Key.Equals("checksum")) {
                        allString += item.Value;
                    }
                }
                allString += PrivateKey;
                // The comparison is case-sensitive against lowercase hex.
                return GetSha1(allString, new UTF8Encoding()).Equals(checksum);
            } catch {
                return false;
            }
        }
        private static string GetSha1(string allString, Encoding encoding) {
            SHA1Managed sha1 = new SHA1Managed();
            var data = sha1.ComputeHash(encoding.GetBytes(allString));

            var hashString = String.Empty;

            foreach (byte x in data) {
                // Each byte gives two lowercase hex digits, so the result has 40 characters.
                hashString += String.Format("{0:x2}", x);
            }
            return hashString;
        }
        protected bool IsExpirationDateValid() {
            // The license fails from midnight UTC at the start of its expiration day.
            return GetExpirationDate() >= DateTime.UtcNow;
        }
        protected bool IsUserCountValid() {
            return GetLicenseCount() > 0;
        }
        #endregion
        #endregion
    }
}
