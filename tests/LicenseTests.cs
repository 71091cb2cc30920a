/*
 * Tests that drive Brimerel_License through generate, activate and validate, each test under a
 * fresh Company name so its registry data sits in its own current-user subkey, which Dispose
 * deletes. Every library call that may open a modal box runs through Shown, which closes the boxes
 * and collects their texts. This lets a test assert no box, a single success box, or a single
 * refusal. Tests that need stored data activate with one instance and then validate with a new
 * one.
 */
using License;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace License.Tests
{
    // One class, so that xunit runs these one at a time: the boxes they close are modal.
    public class LicenseTests : IDisposable
    {
        private const string Email = "user@example.com";
        /// <summary>
        /// A new GUID per test instance keeps each test's registry keys apart from other tests and
        /// from existing data.
        /// </summary>
        private readonly string Company = "SecurityTest" + Guid.NewGuid().ToString("N");
        private const string Product = "Prod";

        public void Dispose()
        {
            // Passing false avoids an exception when the subkey was never created, as in tests
            // that never activate.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\" + Company, false);
        }

        // Runs the call and closes every message box that it shows; returns their texts.
        private static List<string> Shown(Action call)
        {
            var texts = new List<string>();
            // A Windows Forms timer ticks on the thread's message loop, which a modal box keeps
            // running while call() blocks, so the handler can close the box from inside it; 50 ms
            // bounds how long each box stays open.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                {
                    // The text comes from the non-public instance field msgbox_text by reflection;
                    // a visible form without that field makes GetField return null and the test
                    // throw.
                    texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
            // The finally block disposes the timer even when the call throws, so no later tick
            // closes forms belonging to another test.
            try { call(); }
            finally { timer.Dispose(); }
            return texts;
        }

        private string Generated(string email, bool lifetime, string edition = "Home")
        {
            var license = new Brimerel_License();
            // Generating must show no box; any box means Generate refused the input.
            Assert.Empty(Shown(() => license.Generate(email, Company, Product, "1.0", edition, lifetime, DateTime.Now)));
            return license.LicenseKey;
        }

        private Brimerel_License Validated()
        {
            var license = new Brimerel_License();
            Assert.Empty(Shown(() => license.Validate(Company, Product, "1.0")));
            return license;
        }

        private string Refusal(Action<Brimerel_License> call)
        {
            var license = new Brimerel_License();
            // The call must leave the license unactivated and show exactly one box, whose text is
            // returned for the caller to check.
            var texts = Shown(() => call(license));
            Assert.False(license.IsActivated);
            return Assert.Single(texts);
        }

        [Fact]
        public void Generate_lifetime_gives_seven_hex_groups_and_the_encoded_edition()
        {
            // Seven groups of four uppercase hex digits joined by hyphens, then one more segment
            // without hyphens.
            Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){6}-[^-]+$"), Generated(Email, true));
        }

        [Fact]
        public void Generate_one_year_ends_a_year_from_today()
        {
            var license = new Brimerel_License();
            license.Generate(Email, Company, Product, "1.0", "Home", false, DateTime.Now);
            // Only the dates are compared, so time passing between Generate and this check does
            // not matter.
            Assert.Equal(DateTime.Now.AddYears(1).Date, license.EndDate.Date);
            // Unlike the lifetime format, a one-year key holds no hyphen.
            Assert.DoesNotContain("-", license.LicenseKey);
        }

        [Theory]
        [InlineData(true, "Home")]
        [InlineData(false, "Corporate")]
        public void Activate_then_Validate_gives_the_edition(bool lifetime, string edition)
        {
            var key = Generated(Email, lifetime, edition);
            var license = new Brimerel_License();
            Assert.Equal(new[] { "License activated successfully!" }, Shown(() => license.Activate(Email, key, Company, Product, "1.0")));
            Assert.True(license.IsActivated);

            var validated = Validated();
            Assert.True(validated.IsActivated);
            Assert.Equal(edition, validated.LicenseType);
            // EmailAddress is checked after validation only for the lifetime key.
            if (lifetime)
                Assert.Equal(Email, validated.EmailAddress);
        }

        [Fact]
        public void Validate_without_activation_is_trial()
        {
            var license = Validated();
            Assert.False(license.IsActivated);
            Assert.Equal("Trial", license.LicenseType);
            // With nothing activated, Validate reports a trial and this fixed key.
            Assert.Equal("JluMEq", license.LicenseKey);
        }

        [Fact]
        public void Encrypt_then_Decrypt_gives_the_text_back()
        {
            var license = new Brimerel_License();
            Assert.Equal("some text #1", license.Decrypt(license.Encrypt("some text #1")));
        }

        [Fact]
        public void Refusals_show_their_message()
        {
            var lifetime = Generated(Email, true);
            var year = Generated(Email, false);

            Assert.StartsWith("Enter email address,", Refusal(l => l.Generate("", Company, Product, "1.0", "Home", true, DateTime.Now)));
            Assert.StartsWith("Enter email address,", Refusal(l => l.Activate("", lifetime, Company, Product, "1.0")));
            Assert.StartsWith("Invalid email address,", Refusal(l => l.Generate("user.example.com", Company, Product, "1.0", "Home", false, DateTime.Now)));
            Assert.EndsWith("either product name or version does not match", Refusal(l => l.Activate(Email, "", Company, Product, "1.0")));
            // With a one-year key, a different email is reported as an invalid email address.
            Assert.StartsWith("Invalid email address,", Refusal(l => l.Activate("other@example.com", year, Company, Product, "1.0")));
            Assert.EndsWith("either product name or version does not match", Refusal(l => l.Activate(Email, year, Company, Product, "2.0")));
            // With a lifetime key, the same email mismatch is reported as corruption instead.
            Assert.StartsWith("License key corrupted!", Refusal(l => l.Activate("other@example.com", lifetime, Company, Product, "1.0")));
            Assert.StartsWith("Please provide valid details : ", Refusal(l => l.Activate(Email, "not a key", Company, Product, "1.0")));

            // None of the refused calls left a stored activation behind.
            Assert.False(Validated().IsActivated);
        }

        [Theory]
        [InlineData(true, "05", "License key corrupted!")]
        [InlineData(false, "02", "Your license has been expired!")]
        public void Validate_falls_back_to_trial_when_the_stored_licence_is_tampered_or_expired(bool lifetime, string value, string message)
        {
            var key = Generated(Email, lifetime);
            Shown(() => new Brimerel_License().Activate(Email, key, Company, Product, "1.0"));
            // Overwrites one stored value under SOFTWARE\Company\Product\1.0: for the lifetime key
            // "05" becomes "0000"; for the one-year key "02" becomes yesterday's date as
            // yyyy-MM-dd text in Base64.
            using (var stored = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + Company + @"\" + Product + @"\1.0", true))
                stored.SetValue(value, lifetime ? "0000" : Convert.ToBase64String(Encoding.UTF8.GetBytes(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"))));

            var license = new Brimerel_License();
            // Validate shows exactly one box, with the corruption or expiry message, then falls
            // back to trial.
            Assert.StartsWith(message, Assert.Single(Shown(() => license.Validate(Company, Product, "1.0"))));
            Assert.False(license.IsActivated);
            Assert.Equal("Trial", license.LicenseType);
        }

        [Fact]
        public void Validate_accepts_a_one_year_key_that_holds_two_slashes()
        {
            var found = Enumerable.Range(0, 10000).Select(i => "user" + i + "@example.com")
                .Select(email => new { email, key = Generated(email, false, "Forensic") }).First(g => g.key.Contains("//"));
            Shown(() => new Brimerel_License().Activate(found.email, found.key, Company, Product, "1.0"));

            var license = Validated();
            Assert.True(license.IsActivated);
            Assert.Equal("Forensic", license.LicenseType);
        }
    }
}
