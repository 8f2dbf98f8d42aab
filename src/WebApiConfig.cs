/*
 * Registers attribute routes and a conventional api/{controller}/{action}/{id} route with an
 * optional id. It also adds text/html to the JSON formatter, so requests accepting HTML receive
 * JSON.
 */
using System.Net.Http.Headers;
using System.Web.Http;

namespace Md5LuckyDice.Server
{
  public static class WebApiConfig
  {
    public static void Register(HttpConfiguration config)
    {
      // Web API routes
      config.MapHttpAttributeRoutes();

      config.Routes.MapHttpRoute(
          name: "DefaultApi",
          routeTemplate: "api/{controller}/{action}/{id}",
          defaults: new { id = RouteParameter.Optional }
      );

      config.Formatters.JsonFormatter.SupportedMediaTypes.Add(
         new MediaTypeHeaderValue("text/html"));
    }
  }
}
