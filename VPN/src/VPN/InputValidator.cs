/*
 * Validates an email address with a regular expression. The local part may not have leading,
 * trailing or doubled dots, and the domain needs a dot, so "user@host" fails.
 */
using System.Text.RegularExpressions;

namespace VPN
{
    public class InputValidator
    {
        public static bool IsValidEmail(string email)
        {
            Regex regex = new Regex(@"^[-!#$%&'*+/0-9=?A-Z^_a-z{|}~](\.?[-!#$%&'*+/0-9=?A-Z^_a-z{|}~])*@[a-zA-Z0-9](-?[a-zA-Z0-9])*(\.[a-zA-Z](-?[a-zA-Z0-9])*)+$");

            return regex.IsMatch(email);
        }
    }
}
