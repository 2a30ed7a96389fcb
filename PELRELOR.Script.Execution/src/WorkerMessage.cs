/*
 * Pairs one worker frame kind with its raw payload bytes.
 */
namespace PELRELOR.Script.Execution;

internal readonly record struct WorkerMessage(WorkerFrame Kind, byte[] Payload);
