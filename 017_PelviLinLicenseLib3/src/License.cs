/*
 * Parses a licence string of '&'-separated name=value pairs into a dictionary and validates it
 * against a private key. Setting the key rebuilds the dictionary, and every getter and check reads
 * from it. Getters return a default instead of throwing when a value is missing or malformed.
 * IsValid combines the expiry date, the user count and a SHA-1 checksum over the other values plus
 * the private key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Web;

namespace PelviLin.LicenseLib3
{
    public class License
    {
        private string PrivateKey;
        private string licenceKey;


        /// <summary>
        /// Keys are kept exactly as written, and values are URL-decoded. This dictionary is also
        /// the source of the checksum input.
        /// </summary>
        protected Dictionary<string, string> LicenseValues = new Dictionary<string, string>();

        public License(string licenceKey, string privatekey)
        {
            LicenceKey = licenceKey;
            PrivateKey = privatekey;
        }

        public string LicenceKey
        {
            get { return licenceKey; }
            protected set
            {
                licenceKey = value;
                LicenseValues.Clear();

                try
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        // A string without '&' leaves the dictionary empty, even if it holds a
                        // single name=value pair, so every check fails.
                        if (value.Contains("&") == true)
                        {
                            string[] licenseParts = value.Split('&');
                            foreach (string part in licenseParts)
                            {
                                string[] licenseKey = part.Split('=');
                                // A part without '=' or a repeated key throws here; the empty
                                // catch keeps the pairs added before it and drops the rest.
                                LicenseValues.Add(licenseKey[0], HttpUtility.UrlDecode(licenseKey[1]));
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public virtual bool IsValid()
        {
            // The && operators short-circuit, so the checksum is computed only when the date and
            // the count already pass.
            return IsExpirationDateValid() && IsUserCountValid() && IsChecksumValid();
        }

        public string GetLicenseOwner()
        {
            try
            {
                return LicenseValues["name"];
            }
            catch
            {
                return "";
            }
        }

        public string GetSerialNumber()
        {
            try
            {
                return LicenseValues["serial"];
            }
            catch
            {
                return "";
            }
        }

        public DateTime GetExpirationDate()
        {
            try
            {
                string expirationDate = LicenseValues["expirationDate"];
                string[] expirationDateParts = expirationDate.Split('-');
                // Expects day-month-year, so "31-12-2030" becomes 2030-12-31 00:00 UTC.
                int day = Int32.Parse(expirationDateParts[0]);
                int month = Int32.Parse(expirationDateParts[1]);
                int year = Int32.Parse(expirationDateParts[2]);
                DateTime date = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);

                return date;
            }
            catch
            {
                // Tick 0 (year 1) is always earlier than now, so an unparsable date makes the
                // licence count as expired.
                return new DateTime(0);
            }
        }

        public int GetLicenseCount()
        {
            try
            {
                // "licenscount" takes precedence when both spellings are present.
                if (LicenseValues.ContainsKey("licenscount")) return Int32.Parse(LicenseValues["licenscount"]);
                else return Int32.Parse(LicenseValues["licensecount"]);
            }
            catch
            {
                return 0;
            }
        }

        public Boolean GetLocalInstallation()
        {
            try
            {
                String value = LicenseValues["localinstallation"];

                // Any value other than "0" counts as true; only a missing key yields false.
                if (value == "0") return false;
                else return true;
            }
            catch
            {
                return false;
            }
        }

        protected Boolean IsChecksumValid()
        {
            try
            {
                string hashinLicense = LicenseValues["checksum"];
                string allString = string.Empty;

                // Values are concatenated in the dictionary's enumeration order without
                // separators, so the signer must join them the same way.
                for (int i = 0; i < LicenseValues.Count; i++)
                {
                    KeyValuePair<string, string> tmp = LicenseValues.ElementAt(i);
                    if (!tmp.Key.Equals("checksum"))
                    {
                        allString += tmp.Value;
                    }
                }
                allString += PrivateKey;

                String hash = GetSha1(allString, new UTF8Encoding());
                return hash.Equals(hashinLicense);
            }
            catch
            {
                return false;
            }
        }

        private static String GetSha1(String allString, Encoding encoding)
        {
            SHA1Managed SHA1 = new SHA1Managed();
            byte[] result = SHA1.ComputeHash(encoding.GetBytes(allString));

            string hashString = "";
            foreach (var num in result)
            {
                // Lowercase hex, two characters per byte, giving 40 characters that are compared
                // case-sensitively with the stored checksum.
                hashString += string.Format("{0:x2}", num);
            }
            return hashString;
        }

        protected Boolean IsExpirationDateValid()
        {
            // Inclusive comparison against UTC midnight, so a licence dated "31-12-2030" stops
            // validating once that day begins.
            return GetExpirationDate() >= DateTime.UtcNow;
        }

        protected Boolean IsUserCountValid()
        {
            return GetLicenseCount() > 0;
        }
    }
}
