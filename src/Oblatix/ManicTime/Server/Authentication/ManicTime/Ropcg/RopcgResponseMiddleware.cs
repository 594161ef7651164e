/*
 * Runs the rest of the pipeline first, then checks whether the response is a 401 that has not
 * started and whose WWW-Authenticate header is exactly "Bearer". In that case it writes a
 * V3HomeResource body with one "manictime/token" link to the token URI, so the client learns where
 * to get a token. The body goes through the registered Newtonsoft JSON output formatter. The
 * content type is picked by matching the formatter's media types against the request's Accept
 * header, falling back to Content-Type.
 */
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg
{
    public class RopcgResponseMiddleware
    {
        private readonly RequestDelegate _next;

        public RopcgResponseMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(
            HttpContext context,
            IUris uris,
            IOptions<MvcOptions> options,
            IHttpResponseStreamWriterFactory writerFactory)
        {
            await _next.Invoke(context);
            // HasStarted must be false because status and headers cannot change once the response
            // has begun. The header must hold the single value "Bearer", so a value like "Bearer
            // error=..." or several header values will not trigger this.
            if (context.Response.Headers[HeaderNames.WWWAuthenticate] == "Bearer" &&
                context.Response is { StatusCode: 401, HasStarted: false })
            {
                var resource = new V3HomeResource
                {
                    Links = new[] {V3Link.Create("manictime/token", uris.Token())}
                };

                // First throws if no Newtonsoft JSON output formatter is registered in MvcOptions.
                var formatter = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();

                var formatterContext = new OutputFormatterWriteContext(
                    context.Response.HttpContext,
                    writerFactory.CreateWriter,
                    typeof(V3HomeResource),
                    resource);

                // Only the first header value is used, split on commas and trimmed. Parameters
                // stay attached, so "text/html, application/json" matches "application/json", but
                // "application/json;q=0.9" matches nothing.
                var mediaTypes = (context.Request.Headers[HeaderNames.Accept].FirstOrDefault()
                                  ?? context.Request.Headers[HeaderNames.ContentType].FirstOrDefault()
                                  ?? "")
                    .Split(',')
                    .Select(a => a.Trim());
                // The first supported media type that appears in the list is used.
                var supportedMediaType = formatter.SupportedMediaTypes.FirstOrDefault(a =>
                    mediaTypes.Any(c => c.Equals(a, System.StringComparison.OrdinalIgnoreCase)));
                // When nothing matches, ContentType is left unset on the write context.
                if (supportedMediaType != null)
                {
                    formatterContext.ContentType = new StringSegment(supportedMediaType);
                }

                await formatter.WriteAsync(formatterContext);
            }
        }
    }
}
