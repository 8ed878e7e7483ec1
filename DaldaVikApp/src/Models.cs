namespace DaldaVik.App;

internal enum RawPreviewChoice
{
    Convert,
    ConvertAll,
    Skip,
    CancelAll
}

internal enum UpdateCheckOutcome
{
    UpToDate, Failed, NewVersionDeclined, DownloadFailed, Installing, AlreadyChecking
}
