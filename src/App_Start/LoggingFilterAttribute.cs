/*
 * An action filter that runs a single sign-on step before each action it decorates. If the request
 * carries a ct token, the request is sent to a member return URL with the token added to its query
 * string. If there is no token and no SSOL marker, the request is sent to the SSO provider. The
 * provider is given the current page plus SSOL=Y as its return address, or a return URL when DPLF
 * is present. Both redirects pass false, so the response is not ended and the action still runs.
 */
using PersonifyConnector;
using EVROLIN.Data;
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace EVROLIN.Login
{
    public class LoggingFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);
            Autologin(context.HttpContext);
        }

        public void Autologin(HttpContextBase context)
        {
            if (!string.IsNullOrEmpty(context.Request["ct"]))
            {
                string token = context.Request["ct"];
                if (!string.IsNullOrEmpty(token))
                {
                    var returnURL = context.Request["ReturnURL"];
                    // A missing ReturnURL, or one whose host differs from the DefaultDestination
                    // host, is replaced by DefaultDestination.
                    if (string.IsNullOrEmpty(returnURL) || !IsMemberURL(returnURL))
                    {
                        returnURL = ConfigurationManager.AppSettings.Get("DefaultDestination");
                    }
                    if (returnURL.Contains("?"))
                    {
                        returnURL = returnURL + "&ct=" + token; 
                    }
                    else
                    {
                        returnURL = returnURL + "?ct=" + token; 
                    }
                    context.Response.Redirect(returnURL, false);
                }
            }
            else
            {
                // The SSO return address carries SSOL=Y, so a request coming back with it skips
                // this branch instead of redirecting again.
                if(string.IsNullOrEmpty(Convert.ToString(context.Request["SSOL"])))
                {
                    string ReturnURL = context.Request.Url.AbsoluteUri;
                    string SSOurl;
                    // With DPLF present, the SSO return target is the returnurl parameter, or
                    // DefaultDestination if that is empty, rather than the current page.
                    if (!string.IsNullOrEmpty(context.Request["DPLF"]))
                    {
                        var returnURL = Convert.ToString(HttpContext.Current.Request["returnurl"]);
                        if (string.IsNullOrEmpty(returnURL))
                        {
                            returnURL = ConfigurationManager.AppSettings.Get("DefaultDestination");
                        }
                        ReturnURL = returnURL;
                    }
                    else
                    {
                        if (ReturnURL.Contains("?"))
                        {
                            ReturnURL += "&SSOL=Y";
                        }
                        else
                        {
                            ReturnURL += "?SSOL=Y";
                        }
                    }
                    SSOurl = SSOProvider.ConstructSSOURL(ReturnURL);
                    // DPLF=Y is always joined to the URL from ConstructSSOURL with an ampersand.
                    SSOurl += "&DPLF=Y";

                    context.Response.Redirect(SSOurl, false);
                }
            }
           
        }

        // the token goes only to the member sites: the host of DefaultDestination
        public static bool IsMemberURL(string url)
        {
            // A relative or malformed URL fails TryCreate and returns false; otherwise only the
            // host is compared, not the scheme or path.
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Host == new Uri(ConfigurationManager.AppSettings.Get("DefaultDestination")).Host;
        }
    }
}
