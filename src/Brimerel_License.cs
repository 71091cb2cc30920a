/*
 * Issues, activates and checks software license keys, and keeps the activation state under
 * HKEY_CURRENT_USER\SOFTWARE\<company>\<product>\<version>. There are two key forms. A lifetime
 * key is seven dash-separated groups of four hex digits, taken from an MD5 of the
 * Rijndael-encrypted "product#version#email#type" string, followed by a dash and the encrypted
 * license type. A dated key is the Triple DES encryption of the Rijndael-encrypted
 * "endDate#product#version#email#type" string. Activate tells the two forms apart by counting
 * dashes, checks the key and stores its pieces as numbered registry values, and Validate reads
 * them back, rebuilds or decrypts the key, and rewrites the subkey as a trial when anything fails.
 * The generate helpers read shared instance properties rather than their parameters, so the name,
 * version, email and type properties must be set before they run.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace License
{
    public class Brimerel_License
    {
        /// <summary>
        /// ErrorCode picks a message by index: 0 blank email, 1 bad email, 2 corrupted key, 3
        /// expired, 4 product or version mismatch, 5 email mismatch, 6 success, 7 invalid details.
        /// Handlers overwrite some entries before showing them, and IsValidEmail can replace entry
        /// 1 with an exception message, which then stays in place for later messages from this
        /// instance.
        /// </summary>
        private List<string> _ErrorMessage = new List<string>()
        {
            "Enter email address, email address can not be left blank",
            "Invalid email address, please check email address",
            "License key corrupted! activate again with a valid key to use the software fully",
            "Your license has expired! activate again with a new key to use the software fully",
            "Please provide a valid activation key!, either product name or version does not match",
            "Please provide a valid activation key!  email address does not match",
            "License activated successfully!",
            "Please provide valid details"
        };
        private string _EmailAddress;
        private string _Signature;
        private string _LicenseKey;
        private string _ProductName;
        private string _CompanyName;
        private string _LicenseType;
        private string _Version;
        private bool _IsValid;
        private bool _IsActivated;
        /// <summary>
        /// Only meaningful for dated licenses; it is set through the EndDate property so that
        /// StrEndDate stays in step with it.
        /// </summary>
        private DateTime _EndDate;

        private Type license = typeof(Brimerel_License);
        /// <summary>
        /// The yyyy-MM-dd text of EndDate. It goes into the dated signature string and is later
        /// parsed back with the same format and the invariant culture.
        /// </summary>
        private string _strEndDate;
        /// <summary>
        /// Index into ErrorMessage for the last failure or success. It is set before each message
        /// box, so a caller can tell which case occurred.
        /// </summary>
        private int _ErrorCode;
        private bool _IsLifeTime;
        /// <summary>
        /// A shared registry handle that OpenKey, the activate methods, validate and UpdateKey each
        /// reassign. The activate paths close it after writing.
        /// </summary>
        private RegistryKey reg_key;

        private List<string> ErrorMessage
        {
            get
            {
                return _ErrorMessage;
            }

            set
            {
                _ErrorMessage = value;
            }
        }

        private int ErrorCode
        {
            get
            {
                return _ErrorCode;
            }

            set
            {
                _ErrorCode = value;
            }
        }

        public DateTime EndDate
        {
            get
            {
                return _EndDate;
            }
            set
            {
                _EndDate = value;
                // Writing a fixed-format string here means the dated key and its later parse use
                // the same text, whatever the current culture.
                StrEndDate = EndDate.ToString("yyyy-MM-dd");
            }
        }

        public string LicenseKey
        {
            get
            {
                return _LicenseKey;
            }

            set
            {
                _LicenseKey = value;
            }
        }

        private string Signature
        {
            get
            {
                return _Signature;
            }

            set
            {
                _Signature = value;
            }
        }

        private string StrEndDate
        {
            get
            {
                return _strEndDate;
            }

            set
            {
                _strEndDate = value;
            }
        }

        public string EmailAddress
        {
            get
            {
                return _EmailAddress;
            }

            set
            {
                _EmailAddress = value;
            }
        }

        public string ProductName
        {
            get
            {
                return _ProductName;
            }

            set
            {
                _ProductName = value;
            }
        }

        public string CompanyName
        {
            get
            {
                return _CompanyName;
            }

            set
            {
                _CompanyName = value;
            }
        }

        public string LicenseType
        {
            get
            {
                return _LicenseType;
            }

            set
            {
                _LicenseType = value;
            }
        }

        public string Version { get => _Version; set => _Version = value; }

        public bool IsLifeTime
        {
            get
            {
                return _IsLifeTime;
            }

            set
            {
                _IsLifeTime = value;
            }
        }

        private bool IsValid
        {
            get
            {
                return _IsValid;
            }

            set
            {
                _IsValid = value;
            }
        }

        public bool IsActivated
        {
            get
            {
                return _IsActivated;
            }

            set
            {
                _IsActivated = value;
            }
        }

        /// <summary>
        /// Issues a key. The result ends up in LicenseKey and IsValid, and IsValid is false when
        /// the email check fails or encryption throws. A lifetime key has no date in it. A dated
        /// key always ends one year after the current time.
        /// </summary>
        public void Generate(string emailAddress, string companyName, string productName, string version, string licensetype, bool lifetime, DateTime date)
        {
            EmailAddress = emailAddress;
            CompanyName = companyName;
            ProductName = productName;
            Version = version;
            LicenseType = licensetype;
            // All fields are copied into properties first, because the generate helpers read
            // EmailAddress, ProductName, Version and LicenseType from the properties, not from
            // their parameters.
            IsLifeTime = lifetime;

            if (lifetime)
            {
                IsValid = generate(emailAddress, companyName, productName, version);
            }
            else
            {
                // Going through the EndDate setter also fills StrEndDate, which the dated overload
                // puts first in its signature string.
                EndDate = DateTime.Now.AddYears(1);
                IsValid = generate(emailAddress, companyName, productName, version, EndDate);
            }
        }
        /// <summary>
        /// Copies the identifying fields into the properties. EndDate is assigned through its
        /// setter so that StrEndDate is refreshed as well.
        /// </summary>
        private void initialize(string emailAddress, string companyName, string productName, string version, DateTime endDate)
        {
            EmailAddress = emailAddress;
            EndDate = endDate;
            CompanyName = companyName;
            ProductName = productName;
            Version = version;
        }

        /// <summary>
        /// Builds a lifetime key. The email check uses the EmailAddress property, and the message
        /// shown on failure is whichever index IsValidEmail left in ErrorCode.
        /// </summary>
        private bool  generate(string emailAddress, string companyName, string productName, string version)
        {
            try
            {
                if(!IsValidEmail(EmailAddress))
                {
                    MessageBox.Show(ErrorMessage[ErrorCode],companyName);
                    return false;
                }

                // The field order is fixed. Activation and validatelifetime rebuild this same
                // string to compare keys, so reordering it would stop every issued lifetime key
                // from matching.
                var str = ProductName + "#" + Version + "#" + EmailAddress + "#" + LicenseType;

                try
                {
                    var passPhrase = "PLACEHOLDER_KEY1";
                    var saltValue = "PLACEHOLDER_IV01";

                    // RijndaelManaged defaults to a 128-bit block, CBC and PKCS7 padding. The
                    // UTF-8 bytes of the passphrase are the key and the salt bytes are the IV, so
                    // they must have valid lengths (16, 24 or 32 bytes for the key, 16 for the
                    // IV). Otherwise CreateEncryptor throws, and the catch below handles it.
                    var keyBytes = Encoding.UTF8.GetBytes(passPhrase);
                    var saltValueBytes = Encoding.UTF8.GetBytes(saltValue);

                    var symmetricKey = new RijndaelManaged();
                    var symmetricStream = new MemoryStream();

                    // The StreamWriter must be disposed before ToArray is read, so that the
                    // CryptoStream writes its final padded block. The nested using blocks enforce
                    // that order.
                    using (var cryptoStream = new CryptoStream(symmetricStream, symmetricKey.CreateEncryptor(keyBytes, saltValueBytes), CryptoStreamMode.Write))
                    {
                        using (var writer = new StreamWriter(cryptoStream))
                        {
                            writer.Write(str);
                        }
                    }

                    // The key and IV are fixed, so the same input always gives the same Signature.
                    // That is what lets activation and validation regenerate a key and compare it
                    // as text.
                    Signature = Convert.ToBase64String(symmetricStream.ToArray());

                    var symmetricKey2 = new RijndaelManaged();
                    var symmetricStream2 = new MemoryStream();
                    using (var cryptoStream = new CryptoStream(symmetricStream2, symmetricKey2.CreateEncryptor(keyBytes, saltValueBytes), CryptoStreamMode.Write))
                    {
                        using (var writer = new StreamWriter(cryptoStream))
                        {
                            // The license type is encrypted on its own so that activate can
                            // recover it from the last key segment without knowing the other
                            // fields.
                            writer.Write(LicenseType);
                        }
                    }

                    var lt = Convert.ToBase64String(symmetricStream2.ToArray());

                    // The MD5 of Signature has 32 hex digits, and FormatLicenseKey keeps 28 of
                    // them as seven groups (six dashes). Adding "-" and the Base64 type, which
                    // never contains '-', gives exactly seven dashes, the count activate uses to
                    // recognise a lifetime key.
                    LicenseKey = FormatLicenseKey(GetMd5Sum(Signature));
                    var lk = LicenseKey + "-" + lt;
                    LicenseKey = lk;

                    return true;
                }
                catch (Exception ex)
                {
                    // Encryption errors are shown to the user. The outer catch below returns false
                    // silently for anything else thrown before this point.
                    MessageBox.Show(ex.Message);
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same pipeline as the four-argument overload, but the key it assigns is only the
        /// formatted hash, with no encrypted type segment appended.
        /// </summary>
        private bool generate(string emailAddress, string companyName, string productName, string version, string licensetype)
        {
            try
            {
                if (!IsValidEmail(EmailAddress))
                {
                    MessageBox.Show(ErrorMessage[ErrorCode], companyName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;
                }

                var str = ProductName + "#" + Version + "#" + EmailAddress + "#" + LicenseType;

                try
                {
                    var passPhrase = "PLACEHOLDER_KEY1";
                    var saltValue = "PLACEHOLDER_IV01";

                    var keyBytes = Encoding.UTF8.GetBytes(passPhrase);
                    var saltValueBytes = Encoding.UTF8.GetBytes(saltValue);

                    var symmetricKey = new RijndaelManaged();
                    var symmetricStream = new MemoryStream();

                    using (var cryptoStream = new CryptoStream(symmetricStream, symmetricKey.CreateEncryptor(keyBytes, saltValueBytes), CryptoStreamMode.Write))
                    {
                        using (var writer = new StreamWriter(cryptoStream))
                        {
                            writer.Write(str);
                        }
                    }

                    Signature = Convert.ToBase64String(symmetricStream.ToArray());

                    var symmetricStream2 = new MemoryStream();
                    using (var cryptoStream = new CryptoStream(symmetricStream, symmetricKey.CreateEncryptor(keyBytes, saltValueBytes), CryptoStreamMode.Write))
                    {
                        using (var writer = new StreamWriter(cryptoStream))
                        {
                            writer.Write(LicenseType);
                        }
                    }

                    var lt = Convert.ToBase64String(symmetricStream2.ToArray());

                    LicenseKey = FormatLicenseKey(GetMd5Sum(Signature));

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a dated key. The end date leads the signature string, so the key itself carries
        /// its expiry.
        /// </summary>
        private bool generate(string emailAddress, string companyName, string productName, string version, DateTime endDate)
        {
            try
            {
                if (!IsValidEmail(EmailAddress))
                {
                    MessageBox.Show(ErrorMessage[ErrorCode], companyName,MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;
                }

                // The readers split this on '#': [0] date, [1] product, [2] version, [3] email,
                // [4] type. A '#' inside any field would shift the later fields.
                var str = StrEndDate + "#" + ProductName + "#" + Version + "#" + EmailAddress + "#" + LicenseType;

                try
                {
                    var passPhrase = "PLACEHOLDER_KEY1";
                    var saltValue = "PLACEHOLDER_IV01";

                    var keyBytes = Encoding.UTF8.GetBytes(passPhrase);
                    var saltValueBytes = Encoding.UTF8.GetBytes(saltValue);

                    var symmetricKey = new RijndaelManaged();
                    var symmetricStream = new MemoryStream();

                    using (var cryptoStream = new CryptoStream(symmetricStream, symmetricKey.CreateEncryptor(keyBytes, saltValueBytes), CryptoStreamMode.Write))
                    {
                        using (var writer = new StreamWriter(cryptoStream))
                        {
                            writer.Write(str);
                        }
                    }

                    Signature = Convert.ToBase64String(symmetricStream.ToArray());
                    // Wrapping the Base64 signature in Triple DES yields Base64 again, which has
                    // no '-'. Activate therefore sends these keys down the dated path.
                    LicenseKey = Encrypt(Signature);

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the dated signature from the current properties, reverses its characters, and
        /// encrypts that into LicenseKey. It then decrypts and reverses again, which restores the
        /// Signature text and stores it in CompanyName. Any exception returns false.
        /// </summary>
        private bool generate()
        {
            try
            {
                if (!IsValidEmail(EmailAddress))
                {
                    MessageBox.Show(ErrorMessage[ErrorCode], ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;
                }
                var str = StrEndDate + "#" + ProductName + "#" + Version + "#" + EmailAddress + "#" + LicenseType;

                var passPhrase = "PLACEHOLDER_KEY1";
                var saltValue = "PLACEHOLDER_IV01";



                var keyBytes = Encoding.UTF8.GetBytes(passPhrase);
                var saltValueBytes = Encoding.UTF8.GetBytes(saltValue);

                var symmetricKey = new RijndaelManaged();

                var symmetricStream = new MemoryStream();
                using (var cryptoStream = new CryptoStream(symmetricStream, symmetricKey.CreateEncryptor(keyBytes, saltValueBytes), CryptoStreamMode.Write))
                {
                    using (var writer = new StreamWriter(cryptoStream))
                    {
                        writer.Write(str);
                    }
                }

                Signature = Convert.ToBase64String(symmetricStream.ToArray());


                // The reversal is applied before Triple DES and undone after Decrypt below, so the
                // two steps must stay paired.
                char[] sign = Signature.ToCharArray();
                Array.Reverse(sign);
                var sign2 = new string(sign);

                LicenseKey = Encrypt(sign2);


                char[] c = Decrypt(LicenseKey).ToCharArray();
                Array.Reverse(c);
                CompanyName = new string(c);


                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Sets ErrorCode to 0 for a null or empty address and to 1 otherwise, so the caller's
        /// message box shows the matching text. The domain is mapped to its ASCII form before the
        /// pattern check.
        /// </summary>
        private bool IsValidEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                ErrorCode = 0;
                return false;
            }
            try
            {
                ErrorCode = 1;
                // The leftmost '@' starts group 1, and group 2 is everything after it, which
                // DomainMapper converts. The 200 ms limit bounds the time spent on very long
                // input.
                email = Regex.Replace(email, @"(@)(.+)$", DomainMapper, RegexOptions.None, TimeSpan.FromMilliseconds(200));
            }
            catch (RegexMatchTimeoutException e)
            {
                ErrorCode = 1;
                ErrorMessage[1] = e.Message;
                return false;
            }
            catch (ArgumentException e)
            {
                ErrorCode = 1;
                ErrorMessage[1] = e.Message;
                return false;
            }

            try
            {
                ErrorCode = 1;
                // Requires text before one '@', then a domain with at least one dot that has
                // characters on both sides. No whitespace or second '@' is allowed anywhere. A
                // domain with no dot fails.
                return Regex.IsMatch(email,
                    @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException e)
            {
                ErrorCode = 1;
                ErrorMessage[1] = e.Message;
                return false;
            }
        }
        /// <summary>
        /// IdnMapping.GetAscii throws ArgumentException for an invalid label. The exception
        /// propagates out of Regex.Replace and is caught in IsValidEmail as a bad address.
        /// </summary>
        private string DomainMapper(Match match)
        {
            var idn = new System.Globalization.IdnMapping();

            string domainName = idn.GetAscii(match.Groups[2].Value);

            return match.Groups[1].Value + domainName;
        }

        /// <summary>
        /// Triple DES in ECB mode with PKCS7 padding. With hashing, the MD5 of the secret gives a
        /// 16-byte key (two-key Triple DES). Without hashing, the raw UTF-8 bytes must be 16 or 24
        /// bytes long, or setting Key throws.
        /// </summary>
        private string encrypt(string toEncrypt, bool useHashing)
        {
            byte[] keyArray;
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);

            string key = "PLACEHOLDER_SECRET";
            if (useHashing)
            {
                //if (hashing is true, hash the key)
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
                keyArray = System.Text.Encoding.UTF8.GetBytes(key);

            TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();

            tripleDes.Key = keyArray;
            tripleDes.Mode = CipherMode.ECB;
            tripleDes.Padding = PaddingMode.PKCS7;

            // PKCS7 always pads up to the next multiple of 8 bytes. For example, 20 input bytes
            // become 24 cipher bytes, which are 32 Base64 characters.
            byte[] arrayResult = tripleDes.CreateEncryptor().TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tripleDes.Clear();
            return Convert.ToBase64String(arrayResult, 0, arrayResult.Length);

        }

        /// <summary>
        /// The inverse of encrypt. Text that is not Base64 throws FormatException, and a wrong key
        /// or damaged data normally fails padding with a CryptographicException. Activation catches
        /// these and shows message 7.
        /// </summary>
        private string decrypt(string cipherString, bool useHashing)
        {

            byte[] keyArray;

            byte[] toDecryptArray = Convert.FromBase64String(cipherString);

            System.Configuration.AppSettingsReader _SettingsReader = new System.Configuration.AppSettingsReader();

            String key = "PLACEHOLDER_SECRET";

            if (useHashing)
            {
                //if (hashing is true, hash the key)
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
            {
                keyArray = System.Text.Encoding.UTF8.GetBytes(key);
            }

            TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();

            tripleDes.Key = keyArray;
            tripleDes.Mode = CipherMode.ECB;
            tripleDes.Padding = PaddingMode.PKCS7;

            byte[] arrayResult = (tripleDes.CreateDecryptor().TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length));
            tripleDes.Clear();

            return Encoding.UTF8.GetString(arrayResult); //return value
        }

        /// <summary>
        /// The public wrapper always hashes the key, so text from Encrypt must be read back with
        /// Decrypt, not with decrypt(…, false).
        /// </summary>
        public string Encrypt(string toEncrypt)
        {
            return encrypt(toEncrypt, true);
        }

        public string Decrypt(string cipherString)
        {
            return decrypt(cipherString, true);
        }

        /// <summary>
        /// Encodes the text as UTF-16 (two bytes per character), hashes it with MD5 into 16 bytes,
        /// and writes each byte as two uppercase hex digits, giving 32 characters.
        /// </summary>
        private string GetMd5Sum(string productIdentifier)
        {
            Encoder enc = System.Text.Encoding.Unicode.GetEncoder();
            byte[] unicodeText = new byte[productIdentifier.Length * 2];
            enc.GetBytes(productIdentifier.ToCharArray(), 0, productIdentifier.Length, unicodeText, 0, true);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(unicodeText);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < result.Length; i++) sb.Append(result[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Keeps the first 28 characters and groups them in fours with dashes, for example
        /// "ABCD-EF01-…" with seven groups and 34 characters in all. Input shorter than 28
        /// characters makes Substring throw.
        /// </summary>
        private string FormatLicenseKey(string productIdentifier)
        {
            productIdentifier = productIdentifier.Substring(0, 28).ToUpper();
            var charArray = productIdentifier.ToCharArray();
            StringBuilder lk = new StringBuilder();
            int j = 0;
            for (int i = 0; i < 28; i++)
            {
                j = i;
                // Appends four characters; when this loop ends, j is i + 4.
                for (; j < 4 + i; j++)
                    lk.Append(charArray[j]);

                // After the seventh group j is 28, so the loop stops without a trailing dash.
                // Otherwise i is set to j - 1, so the outer i++ moves to j, the start of the next
                // group.
                if (j == 28) break;
                i = j - 1;
                lk.Append('-');
            }
            return lk.ToString();
        }

        /// <summary>
        /// Opens the product/version subkey for writing. If it does not exist yet, it creates the
        /// subkey as a trial entry and sets the trial state on this instance.
        /// </summary>
        private RegistryKey OpenKey()
        {
            string subKeyLocation = @"SOFTWARE\" + CompanyName +@"\"+ ProductName + @"\" + Version;
            reg_key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKeyLocation, true);
            if (reg_key == null)
            {
                reg_key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKeyLocation);
                // The trial marker in "00" is what validate sees for a fresh install, so
                // LicenseType stays "Trial" and no license check runs.
                reg_key.SetValue("00", "JluMEq", RegistryValueKind.String);
                reg_key.Close();

                LicenseKey = "JluMEq";
                LicenseType = "Trial";
                IsActivated = false;
            }
            // Reopened with write access because the handle from CreateSubKey was closed above.
            reg_key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKeyLocation, true);
            return reg_key;
        }

        public void Activate(string email_address, string activation_key, string companyname, string productname, string version)
        {
            activate(email_address, activation_key,  companyname, productname, version);
        }

        /// <summary>
        /// Checks the inputs, decides the key form and hands off. Every exception is turned into
        /// message 7 followed by the exception text.
        /// </summary>
        private void activate(string email_address, string activation_key,  string companyname, string productname, string version)
        {
            try
            {
                if (string.IsNullOrEmpty(email_address))
                {
                    ErrorCode = 0;
                    MessageBox.Show(ErrorMessage[0], productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                if (string.IsNullOrEmpty(activation_key))
                {
                    ErrorCode = 4;
                    MessageBox.Show(ErrorMessage[4], productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                // Seven dashes marks a lifetime key (seven hash groups plus the type segment). Any
                // other count, or no dash at all, is treated as a dated key.
                if (activation_key.Contains('-'))
                {
                    int c = 0;
                    foreach (char ch in activation_key)
                    {
                        if (ch.Equals('-'))
                            c++;
                    }
                    if (c == 7)
                    {
                        IsLifeTime = true;
                        var keys = activation_key.Split('-');
                        // The text after the last '-' is the Rijndael-encrypted license type.
                        // Decrypting it sets LicenseType, which Generate then uses to rebuild the
                        // key. An invalid segment throws into the outer catch.
                        var str = activation_key.Substring(activation_key.LastIndexOf("-")+1);
                        LicenseType = decrypt(str);
                    }
                    else
                    {
                        IsLifeTime = false;
                    }
                }
                else
                    IsLifeTime = false;


                    if (IsLifeTime)
                    {
                        try
                        {
                            activate_lifetime(email_address, activation_key,companyname, productname, version);

                        }
                        catch (Exception ex)
                        {
                            ErrorCode = 7;
                            ErrorMessage[7] = "Please provide valid details";
                            MessageBox.Show(ErrorMessage[7] + " : " + ex.Message,productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                    }
                    else
                    {
                        try
                        {
                            activate_nolifetime(email_address, activation_key, companyname, productname, version);
                        }
                        catch (Exception ex)
                        {
                            ErrorCode = 7;
                            ErrorMessage[7] = "Please provide valid details";
                            MessageBox.Show(ErrorMessage[7] + " : " + ex.Message, productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                    }
            }
            catch (Exception ex)
            {
                ErrorCode = 7;
                ErrorMessage[7] = "Please provide valid details";
                MessageBox.Show(ErrorMessage[7] + " : " + ex.Message, productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Regenerates a lifetime key from the supplied email, product and version plus the
        /// recovered type, and requires an exact, case-sensitive match with the entered key before
        /// writing anything.
        /// </summary>
        private void activate_lifetime(string email_address, string activation_key, string companyname, string productname, string version)
        {
            Generate(email_address, companyname, productname, version, LicenseType, IsLifeTime, DateTime.Now);

            if (!LicenseKey.Equals(activation_key))
            {
                ErrorCode = 2;
                MessageBox.Show(ErrorMessage[2], productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            var keys = activation_key.Split('-');

            var e = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(email_address));
            var lt = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(LicenseType));
            // Generate has just set CompanyName, ProductName and Version from the arguments, so
            // this path matches the one validate opens.
            string subKeyLocation = @"SOFTWARE\" + CompanyName + @"\" + ProductName + @"\" + Version;
            reg_key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKeyLocation);
            reg_key.SetValue("00", "FkiUuOZ8gp2y", RegistryValueKind.String);
            // A bool given to SetValue is stored as the string "True". validate reads it back with
            // bool.Parse to choose the lifetime check.
            reg_key.SetValue("01", true);
            reg_key.SetValue("02", lt, RegistryValueKind.String);
            reg_key.SetValue("03", e, RegistryValueKind.String);

            // Eight segments give values "04" to "10", holding the first seven hash groups. The
            // loop stops before the last segment (the encrypted type), since "02" already holds
            // the type.
            int c = 4, j = 0;

            for (; c < keys.Length + 3; c++)
            {
                string key = String.Format("{0:00}", c);
                reg_key.SetValue(key, keys[j++]);
            }

            reg_key.Close();

            ErrorCode = 6;
            ErrorMessage[6] = "License activated successfully!";
            IsActivated = true;
            MessageBox.Show(ErrorMessage[6], productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Decrypts a dated key, checks its email, product/version and expiry against the inputs,
        /// then stores the key in pieces under a freshly recreated subkey.
        /// </summary>
        private void activate_nolifetime(string email_address, string activation_key,  string companyname, string productname, string version)
        {
            LicenseKey = activation_key;
            // Decrypt removes the Triple DES layer and decrypt removes the Rijndael layer, giving
            // the '#' fields that generate built with a date. A malformed key throws into
            // activate's catch.
            var keys = decrypt(Decrypt(LicenseKey)).Split('#');
            var validity = keys[0];
            var product = keys[1] + keys[2];
            var mail = keys[3];
            var edit = keys[4];
            var product_original = productname + version;
            // The email is compared after trimming and is case-sensitive. A mismatch uses message
            // 1.
            if (mail.Trim() != email_address.Trim())
            {
                ErrorCode = 1;
                MessageBox.Show(ErrorMessage[1],productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            else if (product.Trim() != product_original.Trim())
            {
                ErrorCode = 4;
                MessageBox.Show(ErrorMessage[4],productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            else
            {
                try
                {
                    // The key is expired once the current time is past midnight at the start of
                    // its end date.
                    EndDate = DateTime.ParseExact(keys[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (DateTime.Now > EndDate)
                    {
                        ErrorCode = 3;
                        MessageBox.Show(ErrorMessage[3],productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                }
                catch { }

            }

            LicenseType = edit;
            CompanyName = companyname;
            ProductName = productname;
            Version = version;
            StrEndDate = validity;
            // The key is reversed and split on '/'. Base64 may contain '/', so the number of parts
            // varies: for example, two '/' characters give three parts stored as "04" to "06", and
            // no '/' gives a single "04". validatenolifetime joins the parts with '/' and reverses
            // them back.
            char[] c = LicenseKey.ToCharArray();
            Array.Reverse(c);
            string rev = new string(c);
            var keylist = rev.Split('/');

            var vd = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(validity));
            var pn = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(product));
            var em = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(mail));
            var et = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(edit));

            // Any existing version subkey is deleted first, so that validation, which reads every
            // value from "04" up to ValueCount, sees only this key's parts.
            try
            {
                string subKeyLocation1 = @"SOFTWARE\" + CompanyName + @"\" + ProductName;
                reg_key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKeyLocation1, true);
                if (reg_key.OpenSubKey(Version) != null)
                {
                    reg_key.DeleteSubKeyTree(Version);
                    reg_key.Close();
                }
            }
            catch { }

            string subKeyLocation = @"SOFTWARE\" + CompanyName + @"\" + ProductName + @"\" + Version;
            reg_key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKeyLocation, true);
            reg_key.SetValue("00", "FkiUuOZ8gp2y", RegistryValueKind.String);
            // Stored as the string "False", which routes validate to validatenolifetime.
            reg_key.SetValue("01", false);
            reg_key.SetValue("02", vd, RegistryValueKind.String);
            reg_key.SetValue("03", et, RegistryValueKind.String);

            int c1 = 4, j = 0;
            for (; c1 < keylist.Length + 4; c1++)
            {
                string key = string.Format("{0:00}", c1);
                reg_key.SetValue(key, keylist[j++]);
            }
            reg_key.Close();
            IsActivated = true;
            ErrorCode = 6;
            ErrorMessage[6] = "License activated successfully!";
            MessageBox.Show(ErrorMessage[6], productname, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        public void Validate(string company, string product, string version)
        {
            validate(company, product, version);
        }

        /// <summary>
        /// Resets the product/version subkey to a fresh trial: it deletes the subtree, recreates it
        /// with only the trial marker, and clears the activation state on this instance.
        /// </summary>
        private void UpdateKey(RegistryKey reg_key)
        {
            //delete all the keys if exits and recreate them
            try
            {
                string subKeyLocation1 = @"SOFTWARE\" + CompanyName + @"\" + ProductName;
                RegistryKey reg_key1 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKeyLocation1, true);
                if (reg_key1.OpenSubKey(Version) != null)
                {
                    reg_key1.DeleteSubKeyTree(Version);
                    reg_key1.Close();
                }
            }
            catch { }
            string subKeyLocation = @"SOFTWARE\" + CompanyName + @"\" + ProductName + @"\" + Version;

            reg_key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKeyLocation);
            reg_key.SetValue("00", "JluMEq", RegistryValueKind.String);
            reg_key.Close();

            LicenseKey = "JluMEq";
            LicenseType = "Trial";
            IsActivated = false;
        }

        /// <summary>
        /// Checks a stored dated license: first the type in "03", then the expiry in "02", then the
        /// product and version inside the reassembled key. Each failure shows a message and resets
        /// the subkey to a trial.
        /// </summary>
        private void validatenolifetime(RegistryKey reg_key)
        {
            //////////get license type///////////////////
            string str = reg_key.GetValue("02").ToString();
            string s1 = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(str));

            string lt = reg_key.GetValue("03").ToString();
            string lt1 = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lt));
            if (lt1.Equals("Home", StringComparison.OrdinalIgnoreCase) ||
                lt1.Equals("Corporate", StringComparison.OrdinalIgnoreCase) ||
                lt1.Equals("Forensic", StringComparison.OrdinalIgnoreCase)
                )

            {
                LicenseType = lt1;
            }
            else
            {
                IsActivated = false;
                ErrorCode = 2;
                ErrorMessage[2] = "License key corrupted! activate again with a valid key to use the software fully";
                MessageBox.Show(ErrorMessage[2], ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                UpdateKey(reg_key);
                return;
            }

            ////////get validity of the license////////////
            DateTime dt1 = DateTime.ParseExact(s1, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (DateTime.Now > dt1)
            {
                IsActivated = false;
                ErrorCode = 3;
                ErrorMessage[3] = "Your license has been expired!  activate again with a new key to use the software fully";
                MessageBox.Show(ErrorMessage[3], ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                UpdateKey(reg_key);
                return;
            }

            List<string> keyparts = new List<string>();
            // Reads every numbered value from "04" to ValueCount - 1, so the parts must be
            // numbered consecutively after "00" to "03". With three parts, ValueCount is 7 and c
            // takes the values 4, 5 and 6.
            for (int c = 4; c < reg_key.ValueCount; c++)
            {
                string key = String.Format("{0:00}", c);
                string str1 = reg_key.GetValue(key).ToString();
                keyparts.Add(str1);
            }


            var resultkeys = keyparts.ToArray();
            // Joining with '/' and reversing rebuilds the exact key that activate_nolifetime split
            // up. The two decryption steps then recover the '#' fields.
            string result = string.Join("/", resultkeys);
            char[] reve = result.ToCharArray();
            Array.Reverse(reve);
            string rev11 = new string(reve);
            string result11 = Decrypt(rev11);
            var k = decrypt(result11);
            string[] keys1 = k.Split('#');
            string str2 = keys1[0];
            string str4 = keys1[1] + keys1[2];
            string pc = ProductName + Version;
            // Only product plus version is compared here, case-insensitively. The expiry check
            // above used the date stored in "02", not the date inside the key.
            if (!str4.Equals(pc, StringComparison.OrdinalIgnoreCase))
            {
                IsActivated = false;
                ErrorCode = 2;
                ErrorMessage[2] = "License key corrupted! activate again with a valid key to yse the software fully";
                MessageBox.Show(ErrorMessage[2], CompanyName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                UpdateKey(reg_key);
                return;
            }
        }

        /// <summary>
        /// Checks a stored lifetime license by rebuilding the key from the stored type and email
        /// and comparing its hash groups with the numbered registry values.
        /// </summary>
        private void validatelifetime(RegistryKey reg_key)
        {
            //////////get license type///////////////////
            string str = reg_key.GetValue("02").ToString();
            string s1 = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(str));
            if (s1.Equals("Home", StringComparison.OrdinalIgnoreCase) ||
                s1.Equals("Corporate", StringComparison.OrdinalIgnoreCase) ||
                s1.Equals("Forensic", StringComparison.OrdinalIgnoreCase))
            {
                LicenseType = s1;
            }
            else
            {
                IsActivated = false;
                ErrorCode = 2;
                ErrorMessage[2] = "License Key Corrupted! activate again with a valid key to use the software fully";
                MessageBox.Show(ErrorMessage[2], ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                UpdateKey(reg_key);
                return;
            }


            string lt1 = reg_key.GetValue("03").ToString();
            EmailAddress = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lt1));
            List<string> keyparts = new List<string>();
            for (int c = 4; c < reg_key.ValueCount; c++)
            {
                string key = String.Format("{0:00}", c);
                string str1 = reg_key.GetValue(key).ToString();

                keyparts.Add(str1);
            }
            var resultkeys = keyparts.ToArray();
            // Joining with '-' rebuilds the seven hash groups in the same form that
            // FormatLicenseKey produces.
            string result = string.Join("-", resultkeys);

            // generate reads the EmailAddress and LicenseType properties, which were just set from
            // the registry, together with ProductName and Version set by validate. The encrypted
            // type segment after the last '-' is dropped before comparing.
            var k = generate(EmailAddress, CompanyName, ProductName, Version);
            if (!LicenseKey.Substring(0, LicenseKey.LastIndexOf("-")).Equals(result))
            {
                MessageBox.Show(ErrorMessage[2], ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                IsActivated = false;
                UpdateKey(reg_key);
                return;
            }
        }

        /// <summary>
        /// Sets the identifying properties, opens or creates the subkey and reads the marker in
        /// "00". Only the activated marker leads to a lifetime or dated check. Any other value
        /// leaves LicenseType as "Trial".
        /// </summary>
        private void validate(string company, string product, string version)
        {
            CompanyName = company;
            ProductName = product;
            Version = version;
            reg_key = OpenKey();
            if (reg_key != null)
            {
                var val = reg_key.GetValue("00").ToString();
                LicenseType = "Trial";
                if (val == "FkiUuOZ8gp2y")
                {
                    IsActivated = true;
                    // Parses the "True" or "False" that activation stored in "01".
                    var lt1 = bool.Parse(reg_key.GetValue("01").ToString());
                    if (lt1)
                        validatelifetime(reg_key);
                    else
                        validatenolifetime(reg_key);
                }
            }
        }

        /// <summary>
        /// Another check that rebuilds the key with generate() and compares it with a "License"
        /// registry value. It returns without changes on a mismatch, and resets the subkey to a
        /// trial when a check fails or anything throws.
        /// </summary>
        private void validate(string productname)
        {
            reg_key = OpenKey();
            if (reg_key != null)
            {
                var val = reg_key.GetValue("00").ToString();
                LicenseType = "Trial";
                if (val == "FkiUuOZ8gp2y")
                {
                    IsActivated = true;

                    try
                    {
                        generate();
                        string license = reg_key.GetValue("License").ToString();
                        if (!LicenseKey.Equals(license))
                        {
                            return;
                        }

                        string license_comp = Signature;

                        // Removes the Rijndael layer from the regenerated Signature and splits it
                        // into the '#' fields. A date in [0] that does not parse throws into the
                        // catch below.
                        var keys = decrypt(license_comp).Split('#');
                        string str2 = keys[0];
                        string str4 = keys[1] + keys[2];
                        DateTime dt1 = DateTime.ParseExact(keys[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        string str3 = keys[3];


                        string productn = str4.ToUpper();

                        if (str4.Equals(productname, StringComparison.OrdinalIgnoreCase))
                        {
                            IsActivated = false;
                            ErrorCode = 2;
                            ErrorMessage[2] = "License key corrupted! activate again with a valid key to use the software fully";
                            UpdateKey(reg_key);
                            return;
                        }

                        if (DateTime.Now > dt1)
                        {
                            IsActivated = false;
                            ErrorCode = 3;
                            ErrorMessage[3] = "Your license has expired! activate again with a new key to use the software fully";
                            UpdateKey(reg_key);
                            return;
                        }

                        if (IsActivated)
                        {
                            if (str3.Equals("Home", StringComparison.OrdinalIgnoreCase) ||
                                str3.Equals("Corporate", StringComparison.OrdinalIgnoreCase) ||
                                str3.Equals("Forensic", StringComparison.OrdinalIgnoreCase)
                                )
                            {
                                LicenseType = str3;
                            }
                            else
                            {
                                IsActivated = false;
                                ErrorCode = 2;
                                ErrorMessage[2] = "License key corrupted! activate again with a valid key to use the software fully";
                                UpdateKey(reg_key);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        IsActivated = false;
                        ErrorCode = 2;
                        ErrorMessage[2] = "License key corrupted! activate again with a valid key to use the software fully";
                        UpdateKey(reg_key);
                    }
                }
                else
                {
                    // Any marker other than the activated one is rewritten as a fresh trial.
                    IsActivated = false;
                    UpdateKey(reg_key);
                    return;
                }
            }
        }

        /// <summary>
        /// Reverses the Rijndael encryption used in generate, with the same key and IV. It is used
        /// on the type segment of a lifetime key and on the inner layer of a dated key. Text that
        /// is not Base64, or data that is damaged, throws.
        /// </summary>
        private string decrypt(string activation_key)
        {
            var passPhrase = "PLACEHOLDER_KEY1";
            var saltValue = "PLACEHOLDER_IV01";

            var keyBytes = Encoding.UTF8.GetBytes(passPhrase);
            var saltValueBytes = Encoding.UTF8.GetBytes(saltValue);

            var symmetricKey = new RijndaelManaged();
            using (var symmetricStream = new MemoryStream(Convert.FromBase64String(activation_key)))
            {
                using (var cryptoStream = new CryptoStream(symmetricStream, symmetricKey.CreateDecryptor(keyBytes, saltValueBytes), CryptoStreamMode.Read))
                {
                    using (var reader = new StreamReader(cryptoStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

        }
    }
}
