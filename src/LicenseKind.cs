/// <summary>
/// The kind of licence account stored in the settings.
/// </summary>
internal enum LicenseKind
{
    Migration,
    OsUser,
    Trial,
}
