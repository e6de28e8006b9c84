/*
 * Lists the eight stages an update can be in, ending with Failed.
 */
namespace CYREZA.Core.Update;

public enum UpdateState
{
    Idle, Checking, UpToDate, Available, Downloading, Verifying, ReadyToInstall, Failed
}
