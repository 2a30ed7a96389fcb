/*
 * Immutable record bundling a guest payload's source, role, id and raw bytes.
 */
using System;
using PELRELOR.Infrastructure.Services;

namespace PELRELOR.ViewModel.Collaboration;

public sealed record CoTraceGuestData(DataSource Source, string Role, string Id, ReadOnlyMemory<byte> Data);
