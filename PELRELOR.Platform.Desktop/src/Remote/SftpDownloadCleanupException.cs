/*
 * Groups the failures from saving a download and cleaning up after it into one AggregateException
 * with a localized message; SaveAsync puts any primary failure first in the list.
 */
#nullable enable
using System;
using System.Collections.Generic;
using PELRELOR.Common.Properties;

namespace PELRELOR.Platform.Desktop.Remote;

public sealed class SftpDownloadCleanupException : AggregateException
{
    public SftpDownloadCleanupException(IEnumerable<Exception> failures)
        : base(CommonStrings.Com_SftpDownloadCleanupFailed, failures)
    {
    }
}
