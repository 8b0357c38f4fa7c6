using System;
using Valvavan.SDK.Communication.Security;
using Valvavan.SDK.Communication.WorkstationEvents;

namespace Valvavan.SDK.Communication.Utils
{
    public static class AccountUtils
    {
        /***********************
         *      app            *
         *      @domain\user   *
         *      #domain\user   *
         *      @AzureAD\user  *
         *      #MicrosoftAccount\user *
         *      @.\user        *
         *      #.\user        *
         ***********************/
        public static string RemoveSpecialSymbols(this string value)
        {
            string result = value;

            if (value[0] == '@' || value[0] == '#')
                result = value.Substring(1, value.Length - 1);

            return result;
        }

        public static string AddSpecialSymbol(this string value, string specialSymbol = "@")
        {
            return value.Insert(0, specialSymbol);
        }

        /// <summary>
        /// Get the login name without ".\", "@\", "MicrosoftAccount\" or "AzureAD\" prefix.
        /// E.g. ".\user" => "user"
        /// </summary>
        public static string GetPureLogin(string login)
        {
            var split = SplitLogin(login);

            if (split.Length == 2)
            {
                if (split[0] == "." ||
                    split[0] == "@" ||
                    split[0].Equals("MicrosoftAccount", StringComparison.OrdinalIgnoreCase) ||
                    split[0].Equals("AzureAD", StringComparison.OrdinalIgnoreCase))
                    return split[1];
            }

            return login;
        }

        /// <summary>
        /// Format login
        /// If prefix is "." or '@' or MicrosoftAccount or AzureAD the result is the login without prefix
        /// E.g. "domain1\user" => "user@domain1"
        /// </summary>
        public static string GetFormattedLogin(string login)
        {
            var split = SplitLogin(login);

            if (split.Length == 2)
            {
                if (split[0] == "." ||
                    split[0] == "@" ||
                    split[0].Equals("MicrosoftAccount", StringComparison.OrdinalIgnoreCase) ||
                    split[0].Equals("AzureAD", StringComparison.OrdinalIgnoreCase))
                    return split[1];
                else
                {
                    var domen = split[0];
                    return split[1] + '@' + domen;
                }

            }

            return login;
        }

        /// <summary>
        /// E.g. "domain1/user" | "domain1\user" => "user"
        /// </summary>
        public static string GetUsernameFromDomainLogin(string login)
        {
            var split = SplitLogin(login);

            if (split.Length == 2)
            {
                return split[1];
            }

            return login;
        }

        private static string[] SplitLogin(string login)
        {
            var split = login.Split('/');
            if (split.Length != 2)
                split = login.Split('\\');
            return split;
        }
    }
}
