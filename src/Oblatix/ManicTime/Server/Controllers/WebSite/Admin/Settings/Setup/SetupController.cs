using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [HttpGet("")]
    [Authorize]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // The null-forgiving operator only silences the nullable warning; when no deployment
        // content is stored, null is still returned.
        return _globalAppSettings.GetSnapshot().GetDeploymentContent()!;
    }

    [HttpGet("checkUser")]
    [Authorize]
    public async Task<object> CheckUser(string clientUsername, string? clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;

            var snapshot = _globalAppSettings.GetSnapshot();
            if (snapshot.AuthenticationType() == "ManicTime")
            {
                // Looks up users of type ManicTime by the lowercased name, so "Ana" is looked up
                // as "ana".
                var mtUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
                if (mtUsers.Length == 0)
                    return ClientValidStatus.Invalid;

                // The result is Valid only when exactly one match has no LockSecret; if every
                // match is locked, it is Locked. SingleOrDefault throws when more than one match
                // is unlocked, and the catch below turns that into Invalid.
                var mtUser = mtUsers.SingleOrDefault(a => a.LockSecret == null);
                return mtUser != null ? ClientValidStatus.Valid : ClientValidStatus.Locked;
            }

            var parts = clientUsername.Split('\\');
            switch (parts.Length)
            {
                case 2:
                    var domain = parts[0];
                    var username = parts[1];

                    // if the password is not being updated, check the stored one
                    if (!updateClientPassword)
                    {
                        var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                        // Uses the password already saved in the deployment file; when none is
                        // stored, null is passed on to validation.
                        clientPassword = deploymentFile?.Server?.Password;
                    }

                    return CheckWindowsUser(domain, username, clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
                default:
                    return ClientValidStatus.Invalid;
            }
        }
        catch (Exception ex)
        {
            // Every failure, including the multiple-match case above, is logged and answered as
            // Invalid rather than surfaced as an error.
            _logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        Response.ContentType = MediaTypes.ApplicationJson;
        // Makes the browser treat the response as a download named ManicTimeTrackerSettings.json.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
        // An empty DeploymentFileDto stands in when nothing is stored. A missing Server section is
        // created and attached so the URL below has a place to go.
        var file = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
        var serverDto = file.Server ?? (file.Server = new ClientSettingsServerDto());
        serverDto.Url ??= $"{Request.Scheme}://{Request.Host}";
        // Every downloaded file gets _override set to "forbid", whatever was stored.
        file._override = "forbid";

        // Null values are dropped and names camel-cased, so unset settings are absent from the
        // file.
        return Json(file, new JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, string? password)
    {
        // A domain equal to this machine's name, compared ignoring case, is checked against local
        // accounts; any other name is checked as a domain.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
        try
        {
            using var context = new PrincipalContext(contextType, domain);
            // Creating the context or validating can throw; the exception is logged and the
            // credentials count as invalid.
            return context.ValidateCredentials(username, password);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking Windows user {user}", username);
            return false;
        }
    }
}

public class SetupPostViewModel
{
    public string? ServerUrl { get; set; }
    public string? DataFolderOption { get; set; }
    public string? DataFolder { get; set; }
    public string? LogOnAs { get; set; }
    public string? ClientUsername { get; set; }
    public string? ClientPassword { get; set; }
    public bool UpdateClientPassword { get; set; }
    public bool UpdatePassword { get; set; }
    public bool LogOnAsFollowingMtAuth { get; set; }
    public string? ClientUsernameMtAuth { get; set; }
    public bool SendAsFollowingUser { get; set; }
}
