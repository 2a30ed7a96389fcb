/*
 * Describes one data sender: target port, payload, hex flag, line endings, integrity and optional
 * script.
 */
namespace PELRELOR.Contracts.Control;

public sealed record DataSenderInfo(String Title,String TargetPort,String Data,Boolean Hex,Boolean SendWithCR,Boolean SendWithLF,String Integrity,String? Script,Boolean IsBuildScript);
