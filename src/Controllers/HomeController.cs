/*
 * Serves the login site's pages and AJAX endpoints: sign-in, emails for a forgotten username or
 * password, registration, a consent step and logout. Login checks credentials through SSOProvider
 * and the customer through BusinessLayer. It then keeps the returned id in Session["MID"] and the
 * auto-login URL in Session["SSOURL"]. SaveGDPR and CreateRequestAsync read that state, so they
 * depend on a successful Login first. GetCompany caches the company list in
 * Session["CompanyInfo"], which AddNewUser uses to turn a company name into a master customer id.
 * Return URLs that LoggingFilterAttribute.IsMemberURL rejects are replaced by configured defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using EVROLIN.Business;
using PersonifyConnector;
using EVROLIN.Data;
using System.Text;
using System.Configuration;

namespace EVROLIN.Login.Controllers
{
    public class HomeController : Controller
    {

        //
        // GET: /Home/
        public ActionResult page404()
        {
            return View();
        }

        [LoggingFilter]
        public ActionResult Index()
        {
            // The Request indexer looks through the query string, form, cookies and server
            // variables, so ReturnURL may come from any of them.
            var returnURL =  Request["ReturnURL"];
           
            string sessionID = Session.SessionID.ToString();
           

            if (Request.QueryString.AllKeys.Contains("Email"))
            {
                // The email is only handed to the view to prefill the form; nothing else in this
                // action reads it.
                ViewBag.Email = Request.QueryString["Email"].ToString();// this value passed in Login page

            }
            if(string.IsNullOrEmpty(returnURL))
            {
                // Without a ReturnURL the forgot-username and forgot-password links still get a
                // target, as long as DefaultDestination is configured.
                returnURL = ConfigurationManager.AppSettings["DefaultDestination"];
            }
            // The same return URL goes both into SSOProvider and into the appended r parameter.
            // The leading '&' expects the URL from SSOProvider to already carry a query string.
            ViewBag.ForgotUsernameURL = SSOProvider.ConstructSSOForgotUsernameURL(returnURL) + "&r=" + returnURL;
            ViewBag.ForgotPasswordURL = SSOProvider.ConstructSSOForgotPasswordURL(returnURL) + "&r=" + returnURL;// constructed urls to forgot username and forget password 
           
            return View();
        }

        public ActionResult SearchUserByForLogin(string username)
        {
            // An empty username returns success false without calling SSOProvider.
            if (!string.IsNullOrEmpty(username) && SSOProvider.IsUsernameInSSO(username))
            {
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            return Json(new { success = false }, JsonRequestBehavior.AllowGet);
        }

        public JsonResult SendResetPasswordToEmail(string Email)
        {

            string absolutePath = Request.Url.AbsoluteUri;
            absolutePath = absolutePath.Substring(0, absolutePath.IndexOf(Request.Url.LocalPath) + 1);

            string chkResult = SSOProvider.SendResetPasswordToEmail(Email, absolutePath);
            // Only the exact text "Success" counts as success; any other text from the provider is
            // passed to the client as msg.
            if (chkResult == "Success")
                return Json(new { success = true, msg = "" }, JsonRequestBehavior.AllowGet);
            else
                return Json(new { success = false, msg = chkResult }, JsonRequestBehavior.AllowGet);
        }
        public JsonResult SendResetUsernameToEmail(string Email)
        {
            // Unlike the password reset, this passes the full current URL, including its path and
            // query string.
            string chkResult = SSOProvider.SendResetUsernameToEmail(Email, Request.Url.AbsoluteUri);
            if (chkResult == "Success")
                return Json(new { success = true, msg = "" }, JsonRequestBehavior.AllowGet);
            else
                return Json(new { success = false, msg = chkResult }, JsonRequestBehavior.AllowGet);
               
        }

        [HttpPost]
        public ActionResult Login(string username, string password, string ReturnURL)
        {

            // added logging 
            System.Diagnostics.Stopwatch timeMonitor = new System.Diagnostics.Stopwatch();
            timeMonitor.Start();
            // logTime collects labelled checkpoints (" 1 " to " 5 ") with the elapsed time. It is
            // returned as log_time only on the success responses.
            string logTime = "";

            if (!string.IsNullOrEmpty(username))
            {
                // Username is non-empty inside this block, so the first conditional always takes
                // it. An empty password falls back to the value stored by an earlier call, and if
                // none was stored, ToString on the null entry throws.
                Session["userName"] = (String.IsNullOrEmpty(username)) ? Session["userName"].ToString() : username;
                Session["password"] = (String.IsNullOrEmpty(password)) ? Session["password"].ToString() : password;

                string sso_user_id = SSOProvider.Login(Session["userName"].ToString(), Session["password"].ToString());
                
                logTime = logTime + " 1 "+ Convert.ToString(timeMonitor.Elapsed);


                // The SSO result counts as a login only if it contains '|' after at least one
                // character. The text before the first '|' is the customer id, so "A|B" gives "A".
                if (!string.IsNullOrEmpty(sso_user_id) && sso_user_id.IndexOf("|") > 0)
                {
                    string bus_rule = "";
                    // bus_rule comes back through the out parameter. A value of "C" later forces
                    // the default destination and sets the gdpr flag.
                    bool b = BusinessLayer.IsCustomerActive(sso_user_id.Substring(0, sso_user_id.IndexOf("|")), 0, out bus_rule);
                    if (!b)
                    {
                        return Json(new { success = false }, JsonRequestBehavior.AllowGet);
                    }

                     logTime = logTime + " 2 "+ Convert.ToString(timeMonitor.Elapsed);

                    // The full SSO result is stored, including the part after '|'; SaveGDPR strips
                    // it again.
                    Session["MID"] = sso_user_id;
                    string URL = ReturnURL;
                    // A "C" business rule, a missing URL, or a URL that IsMemberURL rejects all
                    // send the user to DefaultDestination.
                    if (bus_rule == "C" || string.IsNullOrEmpty(URL) || !LoggingFilterAttribute.IsMemberURL(URL))
                    {
                        URL = ConfigurationManager.AppSettings["DefaultDestination"];
                    }
                    string redirectURL = SSOProvider.ConstructSSOURLForAutoLogin(URL, username, password, false);

                    logTime = logTime + " 3 "+ Convert.ToString(timeMonitor.Elapsed);
                    //set Session["SSOURL"]
                    Session["SSOURL"] = redirectURL;

                    bool b2 = BusinessLayer.GetGDPR(sso_user_id.Substring(0, sso_user_id.IndexOf("|")), 0);
                    // When GetGDPR returns false, the redirect URL is withheld (autologin false),
                    // and the client has to call SaveGDPR to receive it.
                    if (!b2)
                    {

                        logTime = logTime + " 4 "+ Convert.ToString(timeMonitor.Elapsed);

                        return Json(new { success = true, autologin = false, gdpr = bus_rule == "C", log_time = logTime }, JsonRequestBehavior.AllowGet);
                    }

                    logTime = logTime + " 5 "+ Convert.ToString(timeMonitor.Elapsed);
                    
                    // This response omits JsonRequestBehavior.AllowGet, which matters only for GET
                    // requests, and the action accepts POST only.
                    return Json(new { success = true, autologin = true, gdpr = bus_rule == "C", url = redirectURL, log_time = logTime });

                }
            }

    

            // Reached for an empty username or an SSO result without a '|' after its first
            // character.
            return Json(new { success = false }, JsonRequestBehavior.AllowGet);
        }


        public ActionResult SaveGDPR()
        {
            // Throws if Session["MID"] is missing, so this depends on an earlier successful Login
            // in the same session. Session["SSOURL"] is needed the same way below.
            string sso_user_id = Session["MID"].ToString();
            if (!string.IsNullOrEmpty(sso_user_id) && sso_user_id.Contains("|"))
                sso_user_id = sso_user_id.Substring(0, sso_user_id.IndexOf("|"));

            bool b = BusinessLayer.SaveGDPR(sso_user_id, 0);

            string bus_rule;
            // Reading IsCustomerActive again after the save gives the current bus_rule for the
            // gdpr flag; the response always reports success.
            bool c = BusinessLayer.IsCustomerActive(sso_user_id, 0, out bus_rule);
            return Json(new { success = true, gdpr = bus_rule == "C", url = Session["SSOURL"].ToString() }, JsonRequestBehavior.AllowGet);
        }

        public string CreateRequestAsync(string strMethodName, string strJsonRequest)
        {
            // The only access check is that a Login has stored MID; otherwise the response is 403
            // with a short text.
            if (Session["MID"] == null)
            {
                Response.StatusCode = 403;
                return "Sign in first";
            }
            string uri;
            // The method name is appended directly, so the configured base URL must end with its
            // own separator.
            uri = ConfigurationManager.AppSettings["ShuffleexchangeAPI"].ToString() + strMethodName;
            NetworkCredential credential = new NetworkCredential(ConfigurationManager.AppSettings["ShuffleexchangeUserName"].ToString(), ConfigurationManager.AppSettings["ShuffleexchangePassword"].ToString());
            Uri credentialUri = new Uri(uri);
            CredentialCache credentials = new CredentialCache();
            // The credentials are registered for the Basic scheme against this exact URI, and
            // HttpWebRequest supplies them when the server answers with a matching challenge.
            credentials.Add(credentialUri, "Basic", credential);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Credentials = credentials;
            request.Method = "POST";
            // The timeout is in milliseconds, so 900000 is 15 minutes.
            request.Timeout = 900000;
            // With an empty body the POST is sent without writing any content.
            if (!string.IsNullOrEmpty(strJsonRequest))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(strJsonRequest);
                request.ContentLength = bytes.Length;
                Stream os = request.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);
                os.Close();
            }
            // GetResponse throws a WebException on error status codes, so those surface as
            // exceptions instead of being returned as text.
            System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();

            string reason;
            string str;
            // Runs synchronously: the request thread waits until the whole body has been read, and
            // that body is returned as a raw string.
            using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
            {
                reason = streamReader.ReadToEnd();
            }
            response.Close();
            str = reason;
            return str;
        }

        /// <summary>
        /// Used only by AddNewUser after an account is created. Unlike Login, it skips the
        /// business-rule and consent checks and stores no session state.
        /// </summary>
        private ActionResult AutoLogin(string username, string password, string ReturnURL)
        {
            string URL = ReturnURL;
            if (string.IsNullOrEmpty(URL) || !LoggingFilterAttribute.IsMemberURL(URL))
            {
                URL = ConfigurationManager.AppSettings["DefaultDestination"];
            }
            string redirectURL = SSOProvider.ConstructSSOURLForAutoLogin(URL, username, password, false);
            return Json(new { success = true, url = redirectURL }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult Logout()
        {
            string customerToken = Convert.ToString(Request["ct"]);
            // With a customer token, the user is logged out of SSO directly and the code goes on
            // to clear the session.
            if (!string.IsNullOrEmpty(customerToken))
            { //sso logout of user
                string userId = SSOProvider.CustomerTokenDecrypt(customerToken);
                SSOProvider.LogoutUser(userId);
            }
            else
            {
                // The first visit without a token redirects to SSO. The return address gets
                // SSOL=Y, so the second visit skips this redirect and clears the session.
                if (string.IsNullOrEmpty(Convert.ToString(Request["SSOL"])))
                {
                    string redirectUrl = Request.Url.AbsoluteUri;
                    // Example: "/Home/Logout" becomes "/Home/Logout?SSOL=Y", while
                    // "/Home/Logout?ReturnURL=x" becomes "/Home/Logout?ReturnURL=x&SSOL=Y".
                    if (redirectUrl.Contains("?"))
                    {
                        redirectUrl += "&SSOL=Y";
                    }
                    else {
                        redirectUrl += "?SSOL=Y";
                    }
                    string ssoRedirectUrl = SSOProvider.ConstructSSOURL(redirectUrl);
                    // DPLF=Y is appended after the URL from SSOProvider, so the '&' expects that
                    // URL to already have a query string.
                    ssoRedirectUrl += "&DPLF=Y";
                    return Redirect(ssoRedirectUrl);
                }
            }

            Session.Clear();
            // Clear empties the session at once; Abandon ends it when the request completes.
            Session.Abandon();
            //we need list of urls to be call on back channel for logging out of user
            var logoutURLs = new List<string>();
            LogoutConfigurationSection section = LogoutConfigurationSection.GetInstance();
            // A missing section or an empty collection leaves the view with an empty list.
            if (section != null && section.Logouts != null && section.Logouts.Count > 0)
            {
                foreach (LogoutConfigurationElement logout in section.Logouts)
                {
                    logoutURLs.Add(logout.LogoutURL);
                }
            }
            ViewBag.LogoutURLs = logoutURLs;
            string returnURL = Convert.ToString(Request["ReturnURL"]);
            // Falls back to LogoutDestinationURL for a missing URL or one IsMemberURL rejects.
            if (string.IsNullOrEmpty(returnURL) || !LoggingFilterAttribute.IsMemberURL(returnURL))
            {
                //use configuration value
                returnURL = ConfigurationManager.AppSettings["LogoutDestinationURL"];
            }
            ViewBag.ReturnURL = returnURL;


            return View(); 
        }

        public ActionResult Register()
        {

            ViewBag.Locations = BusinessLayer.GetPhoneCodes();
            ViewBag.Prefixes = BusinessLayer.GetCodes("CUS", "NAME_PREFIX");
            ViewBag.Sufix = BusinessLayer.GetCodes("CUS", "NAME_SUFFIX");
            ViewBag.AddressType = BusinessLayer.GetCodes("CUS", "ADDRESS_TYPE");
            ViewBag.Gender = BusinessLayer.GetCodes("CUS", "GENDER");
            ViewBag.JobFunction = BusinessLayer.GetCodes("CUS", "JOB_FUNCTION");
            List<SELECTOPTION> BIRTHYEAR = BusinessLayer.GetSubCodes("CUS", "DEMOGRAPHIC", "BIRTHYEAR");
            List<SELECTOPTION> birthyear = new List<SELECTOPTION>();
            // Birth years 1950 to 2000 inclusive give 51 options, each with the same text and
            // value.
            for (int i = 1950; i <= 2000; i++)
            {
                birthyear.Add(new SELECTOPTION { TEXT = i.ToString(), VALUE = i.ToString()});
            }
            ViewBag.BIRTHYEAR = birthyear;
            return View();
        }

        public ActionResult GetAddressStructures(string country)
        {
            var result = BusinessLayer.GetCustomerAddressStructures(country);

            // A null structure returns success false; anything else is serialized as it is.
            if (result != null)
            {
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            return Json(new { success = false }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetCustomerPhoneStructures(string country)
        {
            var result = BusinessLayer.GetCustomerPhoneStructures(country);

            // Same null handling as GetAddressStructures.
            if (result != null)
            {
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            return Json(new { success = false }, JsonRequestBehavior.AllowGet);
        }




        [HttpPost]
        public JsonResult GetCompany(string Prefix)
        {
            var accountData = BusinessLayer.GetCompany(Prefix);
            // The full unfiltered result is cached, so AddNewUser looks up companies in the last
            // list fetched, not only in the suggestions shown.
            System.Web.HttpContext.Current.Session["CompanyInfo"] = accountData;
            // Matching is a case-insensitive prefix test through ToLower, so "ab" matches "Abc
            // Ltd". A null Prefix throws.
            var companies = accountData
            .Where(N => N.CompanyName.ToLower().StartsWith(Prefix.ToLower()))
            .Select(N => new { Key = N.companyMasterCustomerID, Value = N.CompanyName }).ToList();

            return Json(companies, JsonRequestBehavior.AllowGet);

        }


        public ActionResult AddNewUser(string email, string username, string password, string prefix, string sufix, string firstname, string middlename,
            string lastname, string gender, string position, string jobtitle,
            string addresstype, string country, string address_1, string address_2,
            string address_3, string address_4, string city, string state, string postal_code, string location,
            string phone_country, string phone_country_code, string phone_area_code, string phone_number, string company, string ReturnURL)
        {
            // Holds an HTML link back to Index with ReturnURL and SSOCheck=Y. It is returned for
            // an email already in SSO and also replaces "Duplicate Customer Found" in creation
            // errors.
            string AccountExistsErrorMessage = @"An account already exists with this information, please <a href='" + Url.Action("Index", "Home", new { ReturnURL = ReturnURL, SSOCheck = "Y" }) + "' style='color: #FFFFFF;font-weight: bold;text-decoration:underline;'>Login or recover your password</a>.";
            string errorMessage = null;

            bool isUserIdInSSO = SSOProvider.SSOCustomerGetByEmail(email);

            if (isUserIdInSSO)
            {
                return Json(new { success = false, message = AccountExistsErrorMessage }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                // If GetCompany never ran, the cast gives null and ?. leaves
                // relatedMasterCustomerId null. Matching is exact and case-sensitive, and the
                // first match wins.
                List<Company> companyinfo = (List<Company>)System.Web.HttpContext.Current.Session["CompanyInfo"];
                string relatedMasterCustomerId = companyinfo?.Where(x => x.CompanyName == company).Select(x => x.companyMasterCustomerID).FirstOrDefault();
                UserInfo ui;
                ui = BusinessLayer.CreateNewUser(email, username, password, sufix, prefix, firstname, middlename, lastname, gender, position, jobtitle,
            addresstype, country, address_1, address_2,
            address_3, address_4, city, state, postal_code, location,
            phone_country, phone_country_code, phone_area_code, phone_number, relatedMasterCustomerId, company, out errorMessage);

                AppLog.Write("\n\r" +
                "ReleatedMasterCustomerId :" + "\n" +
                        "\r" + relatedMasterCustomerId, AppLog.LogMessageType.Info
                );

                //Employer
                if (ui != null && !string.IsNullOrEmpty(relatedMasterCustomerId) && string.IsNullOrEmpty(errorMessage))
                {
                    // The employer link is saved only for a created user with a matched company
                    // and no error. It starts today and has DateTime.MinValue as its end date.
                    BusinessLayer.SaveEmployer(ui.MasterCustomerId, 0, 0, relatedMasterCustomerId, company, DateTime.Today, DateTime.MinValue, "", "", "","", true);
                }
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    if (errorMessage.Contains("Duplicate Customer Found"))
                    {
                        errorMessage = errorMessage.Replace("Duplicate Customer Found", AccountExistsErrorMessage);
                    }
                }
                if (ui != null && !string.IsNullOrEmpty(ui.MasterCustomerId))
                {
                    // A created user with error "SSO" gets the plain failure below. Any other
                    // created user is auto-logged-in, even with another error message.
                    if (!String.IsNullOrEmpty(errorMessage) && errorMessage == "SSO")
                    {

                    }
                    else
                    {
                        return AutoLogin(username, password, ReturnURL);
                    }
                }
                else if(!string.IsNullOrEmpty(errorMessage))
                    return Json(new { success = false, message = errorMessage }, JsonRequestBehavior.AllowGet);
                // Reached for the "SSO" case, or when no user was created and no error was
                // reported.
                return Json(new { success = false }, JsonRequestBehavior.AllowGet);
            }
        }
    }
}
