// Stand-in for the Personify single sign-on service, which is not part of this project.
// Accounts live in this process's memory; it has no pages: every SSO URL it builds leads straight back to the URL it was given.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace PersonifyConnector
{
    public static class SSOProvider
    {
        class Account
        {
            public string Username, Password, Email, CustomerIdentifier;
        }

        static readonly List<Account> Accounts = new List<Account>();
        static readonly ConcurrentDictionary<string, string> Tokens = new ConcurrentDictionary<string, string>();

        static Account Find(Func<Account, bool> match)
        {
            lock (Accounts) return Accounts.FirstOrDefault(match);
        }

        public static string ConstructSSOURL(string returnURL)
        {
            return returnURL + (returnURL.Contains("?") ? "&" : "?") + "SSO=Y";
        }

        public static string ConstructSSOForgotUsernameURL(string returnURL)
        {
            return ConstructSSOURL(returnURL);
        }

        public static string ConstructSSOForgotPasswordURL(string returnURL)
        {
            return ConstructSSOURL(returnURL);
        }

        public static bool IsUsernameInSSO(string username)
        {
            return Find(a => a.Username == username) != null;
        }

        public static bool SSOCustomerGetByEmail(string email)
        {
            return Find(a => a.Email == email) != null;
        }

        public static bool CreateUser(string username, string password, string email, string customerIdentifier)
        {
            lock (Accounts)
            {
                if (string.IsNullOrEmpty(username) || Accounts.Any(a => a.Username == username || a.Email == email))
                    return false;
                Accounts.Add(new Account { Username = username, Password = password, Email = email, CustomerIdentifier = customerIdentifier });
                return true;
            }
        }

        public static string Login(string username, string password)
        {
            var account = Find(a => a.Username == username && a.Password == password);
            return account == null ? "" : account.CustomerIdentifier;
        }

        public static string ConstructSSOURLForAutoLogin(string returnURL, string username, string password, bool rememberMe)
        {
            string customerIdentifier = Login(username, password);
            string url = ConstructSSOURL(returnURL);
            if (customerIdentifier == "")
                return url;
            string token = Guid.NewGuid().ToString("N");
            Tokens[token] = customerIdentifier;
            return url + "&ct=" + token;
        }

        public static string CustomerTokenDecrypt(string token)
        {
            string customerIdentifier;
            if (Tokens.TryGetValue(token, out customerIdentifier))
                return customerIdentifier;
            throw new ArgumentException("Invalid customer token");
        }

        public static void LogoutUser(string customerIdentifier)
        {
            foreach (var token in Tokens.Where(t => t.Value == customerIdentifier).Select(t => t.Key).ToList())
                Tokens.TryRemove(token, out _);
        }

        public static string SendResetPasswordToEmail(string email, string url)
        {
            return Send(email, a => "Reset the password of " + a.Username + " at " + url);
        }

        public static string SendResetUsernameToEmail(string email, string url)
        {
            return Send(email, a => "Your username is " + a.Username + ". Sign in at " + url);
        }

        static string Send(string email, Func<Account, string> body)
        {
            var account = Find(a => a.Email == email);
            if (account == null)
                return "No account uses this email address";
            Console.WriteLine("To: " + email + "\n" + body(account));
            return "Success";
        }
    }
}
