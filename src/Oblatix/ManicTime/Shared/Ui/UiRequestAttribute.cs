namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    Public,
    Admin,
}

/// <summary>
/// Marks a request that the UI may send, and who may send it.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAttribute(UiRequestAccess access)
    {
        Access = access;
    }

    public UiRequestAccess Access { get; }
}
