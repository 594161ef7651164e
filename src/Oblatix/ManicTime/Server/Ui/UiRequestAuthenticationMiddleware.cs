/*
 * For POSTs routed to the UiRequests controller, looks up the named request type and authenticates
 * the caller with the default authorization policy, unless the type is unknown, has no UI request
 * attribute or is marked anonymous. The request always continues to the next middleware
 * afterwards.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using UiRequestAttribute = Oblatix.ManicTime.Shared.Ui.UiRequestAttribute;
using UiRequestAccess = Oblatix.ManicTime.Shared.Ui.UiRequestAccess;

namespace Oblatix.ManicTime.Server.Ui;

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var requestName = GetUiRequestName(context.GetRouteData());
        if (requestName != null)
            await AuthenticateUiRequestAsync(context, requestName);

        await _next(context);
    }

    private static string? GetUiRequestName(RouteData routeData)
    {
        // Returns the requestName route value only when both controller and action match; any
        // other route, or a non-string value, gives null and skips authentication.
        if (routeData.Values["controller"] as string == "UiRequests" &&
            routeData.Values["action"] as string == "Post")
            if (routeData.Values["requestName"] is string requestName)
                return requestName;

        return null;
    }

    private static async Task AuthenticateUiRequestAsync(HttpContext context, [DisallowNull] string requestName)
    {
        // An unknown name gives a null type, which the null-conditional below turns into a skipped
        // authentication.
        var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>()
            .GetType(requestName);
        // Passing false means only an attribute declared on the type itself counts, not one on a
        // base class.
        var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);

        if (uiRequestAttribute == null ||
            uiRequestAttribute.Access == UiRequestAccess.Anonymous)
            return;

        var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
        var authPolicy = await policyProvider.GetDefaultPolicyAsync();
        var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
        // The result is not inspected, so no request is rejected here; any effect comes through
        // the evaluator's changes to the context.
        await policyEvaluator.AuthenticateAsync(authPolicy, context);
    }
}
