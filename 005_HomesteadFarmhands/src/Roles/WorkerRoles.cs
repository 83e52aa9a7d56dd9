/*
 * The role namespace that the test scenario imports; no member of it is used yet.
 */
namespace HomesteadFarmhands.Roles;

internal static class WorkerRoles
{
}
