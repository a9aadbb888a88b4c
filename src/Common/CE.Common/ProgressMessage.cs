/*
 * Progress text, with an optional process id, reported through IProgress.
 */
namespace CECommon.Structures;

public record ProgressMessage(string Message, int? ProcessId = null);
