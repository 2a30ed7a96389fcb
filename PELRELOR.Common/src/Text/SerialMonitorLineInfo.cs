/*
 * Holds one line's raw bytes, source, optional time and partial flag.
 */
using System;

namespace PELRELOR.Common.Text
{
    public sealed record SerialMonitorLineInfo(
        DateTimeOffset? Timestamp,
        SerialMonitorDataSource Source,
        byte[] Bytes,
        bool IsPartial
    );
}
