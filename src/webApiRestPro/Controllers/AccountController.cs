/*
 * Exposes POST api/account/login.fcgi with a device value bound from the URI; the action reads the
 * raw request URL and always answers 200 OK with no body.
 */
using Newtonsoft.Json;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace webApiRestPro.Controllers
{
    [RoutePrefix("api/account")]
    public class AccountController : ApiController
    {
        public class LoginInfo
        {
            public string username { get; set; }
            public string password { get; set; }
        };

        [Route("login.fcgi")]
        [HttpPost]
        public IHttpActionResult AuthenticateUser(string device)
        {
            var httpRequest = HttpContext.Current.Request;
            var fullPath = httpRequest.RawUrl;

            return Ok();
        }
    }
}
