using System.ComponentModel;

/// <summary>
/// Represents an instance of a product license
/// </summary>
internal class CustomLicense : License
{
    /// <summary>
    /// Holds the values given to the constructor. They are never changed afterward.
    /// </summary>
    private string _licenseKey;
    private int _quantity;
    private string _licenseeName;

    /// <summary>
    ///  Construct a new license instance
    /// </summary>
    public CustomLicense(string licenseKey, int quantity, string licenseeName)
    {
        _licenseKey = licenseKey;
        _quantity = quantity;
        _licenseeName = licenseeName;
    }

    /// <summary>
    /// Return the license key
    /// </summary>
    public override string LicenseKey
    {
        get { return _licenseKey; }
    }

    public string LicenseName => _licenseeName;

    public int Quantity => _quantity;

    /// <summary>
    /// There are no resources to release, so the base disposal is replaced by a no-op.
    /// </summary>
    public override void Dispose()
    { }  // nothing to do
}
