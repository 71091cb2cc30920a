/*
 * Command-line driver for Brimerel_License: the first argument picks generate, activate or
 * validate, and the argument count must match that mode exactly, otherwise usage is printed.
 * Generate prints the produced key, while activate and validate print the resulting activation
 * state and license type.
 */
using System;

namespace License.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var license = new Brimerel_License();
            if (args.Length == 7 && args[0] == "generate")
            {
                // Only the exact word "lifetime" selects a lifetime key; any other seventh
                // argument gives the one-year kind starting now.
                license.Generate(args[1], args[2], args[3], args[4], args[5], args[6] == "lifetime", DateTime.Now);
                Console.WriteLine("LicenseKey: " + license.LicenseKey);
            }
            else if (args.Length == 6 && args[0] == "activate")
            {
                license.Activate(args[1], args[2], args[3], args[4], args[5]);
                Print(license);
            }
            else if (args.Length == 4 && args[0] == "validate")
            {
                license.Validate(args[1], args[2], args[3]);
                Print(license);
            }
            else
            {
                Console.WriteLine("usage: Example generate EMAIL COMPANY PRODUCT VERSION EDITION lifetime|year");
                Console.WriteLine("       Example activate EMAIL KEY COMPANY PRODUCT VERSION");
                Console.WriteLine("       Example validate COMPANY PRODUCT VERSION");
            }
        }

        private static void Print(Brimerel_License license)
        {
            Console.WriteLine("IsActivated: " + license.IsActivated);
            Console.WriteLine("LicenseType: " + license.LicenseType);
        }
    }
}
