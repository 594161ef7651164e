/*
 * Looks up a request type by name and refuses non-anonymous types to unauthenticated callers. It
 * then deserializes the body into that type and lets the request handle itself. Async sequences
 * are streamed as NDJSON; other results are written with the UI JSON formatter.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

[Route("ui-api/requests")]
public class UiRequestsController(RequestTypeCache requestTypeCache) : Controller
{
    /// <summary>
    /// Runs the UI request of that name; a type that requires authentication is refused without it.
    /// </summary>
    [HttpPost("{requestName}")]
    public async Task<IActionResult> Post(string requestName, CancellationToken cancellationToken)
    {
        var requestType = requestTypeCache.GetType(requestName);
        if (requestType == null)
        {
            return NotFound();
        }

        // Challenge hands the response to the default authentication scheme.
        if (requestType.GetCustomAttribute<UiRequestAttribute>(false).Access != UiRequestAccess.Anonymous && User.Identity?.IsAuthenticated != true)
        {
            return Challenge();
        }

        // The body is read as JSON of the looked-up type, using the UI serializer options.
        var request = (IUiRequest)await JsonSerializer.DeserializeAsync(Request.Body, requestType, UiRequestJsonOptions.Default, cancellationToken);
        var result = await request!.HandleAsync(HttpContext.RequestServices, cancellationToken);
        // Each streamed item is written as it arrives. EmptyResult then stops MVC from writing
        // anything more.
        if (result is IAsyncEnumerable<object> items)
        {
            Response.ContentType = "application/x-ndjson";
            await items.WriteToNdJsonStreamAsync(Response.Body, cancellationToken);
            return new EmptyResult();
        }

        return new ObjectResult(result) { Formatters = { UiRequestJsonOutputFormatter.Default } };
    }
}
