/*
 * Two flags: whether the build worker is enabled and whether tasks are available.
 */
namespace WelmeTor.Models;

public record BuildWorkerAdvertisement(
    bool Enabled,
    bool TasksAvailable);
