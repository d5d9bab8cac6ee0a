/*
 * Declares an empty API controller with no actions or state.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using webApiRestPro.Services;

namespace webApiRestPro.Controllers
{
    public class Registrosv1Controller : ApiController
    {
    }
}
