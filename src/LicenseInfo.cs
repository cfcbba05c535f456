/// <summary>
/// Represents the license account information stored in the settings.
/// </summary>
internal record LicenseInfo(LicenseKind Kind, string? Key, string? Value)
{
    /// <summary>
    /// Gets the trimmed key (the account group).
    /// </summary>
    public string? Key { get; } = Key?.Trim();

    /// <summary>
    /// Gets the trimmed value (the account user name).
    /// </summary>
    public string? Value { get; } = Value?.Trim();

    /// <summary>
    /// Gets the <see cref="LicenseInfo"/> instance without an account.
    /// </summary>
    public static readonly LicenseInfo Empty = new(LicenseKind.Migration, null, null);

    /// <summary>
    /// Creates a <see cref="LicenseInfo"/> for an operating system user.
    /// </summary>
    /// <param name="key">The group ID.</param>
    /// <param name="value">The operating system user name.</param>
    /// <returns>An instance of the <see cref="LicenseInfo"/>.</returns>
    public static LicenseInfo Create(string? key, string? value)
    {
        // The kind is always OsUser here; use the constructor directly to build any other kind.
        return new(LicenseKind.OsUser, key, value);
    }

    /// <summary>
    /// Gets the displayable string for the <see cref="Kind"/>.
    /// </summary>
    /// <returns>The displayable account information, or an empty string.</returns>
    public string Format()
    {
        // Migration formats as "All users" whatever Key and Value hold.
        if (Kind == LicenseKind.Migration)
        {
            return "All users";
        }

        // Both parts must be non-empty, so an OsUser record with a missing group or user formats
        // as an empty string.
        if (Kind == LicenseKind.OsUser
            && !string.IsNullOrEmpty(Key)
            && !string.IsNullOrEmpty(Value)
        )
        {
            return $@"{Key}\{Value}";
        }

        return string.Empty;
    }

    /// <summary>
    /// Converts the string to a <see cref="LicenseInfo"/> type.
    /// </summary>
    /// <param name="stringValue">The string to convert.</param>
    /// <returns>Returns the instance of the <see cref="LicenseInfo"/> type, or null, if the provided string is null or empty.</returns>
    public static LicenseInfo? Parse(string? stringValue)
    {
        // Null, empty and whitespace-only settings all mean no license is configured.
        if (string.IsNullOrWhiteSpace(stringValue))
        {
            return null;
        }

        // The marker must match exactly, with no trimming, and yields a Migration record with no
        // key or value, the same shape as Empty.
        if (stringValue == "[CURRENT_OS_USER]")
        {
            return new LicenseInfo(LicenseKind.Migration, null, null);
        }

        // "Sales\jdoe" splits into group "Sales" and user "jdoe"; segments after a second
        // backslash are ignored.
        var groupUserNamePair = stringValue.Split('\\');

        return new LicenseInfo(
            LicenseKind.OsUser,
            groupUserNamePair[0],
            groupUserNamePair[1]
        );
    }
}
