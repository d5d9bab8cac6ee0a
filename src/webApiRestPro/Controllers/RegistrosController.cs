/*
 * Declares an API controller with no actions, holding only a ValidaDados instance.
 */
using webApiRestPro.Services;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace webApiRestPro.Controllers
{
    public class RegistrosController : ApiController
    {
        ValidaDados cmd = new ValidaDados();
    }
}
