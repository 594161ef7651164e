/*
 * Registers the sign-in services as single instances, with one object acting as scope factory,
 * user accessor and token accessor. Once the container is built, a callback reads the installation
 * secret, creating and committing it on first start, and derives the cipher keys from its SHA-512
 * hash.
 */
using System.Security.Cryptography;
using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in services and the data protection key repository. The installation's secret, made on first
/// start and kept in the settings, keys the key files and the stored user secrets.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<DataProtectionKeyRepository>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>()
            .As<IUserContextScopeFactory>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
        builder.RegisterBuildCallback(scope => SetKeys(scope.Resolve<GlobalAppSettings>()));
    }

    private static void SetKeys(GlobalAppSettings appSettings)
    {
        var secret = appSettings.GetSnapshot().Get<string>("installationSecret");
        if (secret == null)
        {
            // A missing secret becomes 64 random bytes in Base64, written through the global-scope
            // updater and committed before the keys are derived.
            using var updater = appSettings.GetUpdaterForGlobalScopeAsync().GetAwaiter().GetResult();
            secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
            updater.Set("installationSecret", secret);
            updater.CommitAsync().GetAwaiter().GetResult();
        }

        // The 64-byte hash is sliced: bytes 0–31 key AES, 32–47 are its IV, and TripleDES takes
        // bytes 0–23 and 48–55.
        var bytes = SHA512.HashData(Convert.FromBase64String(secret));
        XmlAesCipher.SetKey(bytes[..32]);
        XmlAesCipher.SetIv(bytes[32..48]);
        TripleDesCrypto.SetKey(bytes[..24], bytes[48..56]);
    }
}
