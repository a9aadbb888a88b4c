/*
 * States a process notification can carry, sent by name in JSON.
 */
namespace CECommon;

public enum CallbackStates
{
    ZonesApproved,
    ProcessComplete
}
