/*
 * Holds the shell module name used when registering the protected module.
 */
namespace EPiServer.GarriVel;

internal static class GarriVelModule
{
    public const string ModuleName = "GarriVel";
}
