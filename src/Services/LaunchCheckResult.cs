/*
 * Outcome of an installation check: either Ok or one specific failure reason.
 */
namespace Launcher.Services;

public enum LaunchCheckResult
{
    Ok,

    GtaPathEmpty,
    GtaPathNotFound,
    GtaWrongVersion,

    DraleDorClientMissing
}
