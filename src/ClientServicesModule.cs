/*
 * Registers the license status provider and the licensing settings updater with Autofac as single
 * shared instances.
 */
using Autofac;

public class ClientServicesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseStatusProvider>().SingleInstance();
        builder.RegisterType<LicensingSettingsUpdater>().SingleInstance();
    }
}
