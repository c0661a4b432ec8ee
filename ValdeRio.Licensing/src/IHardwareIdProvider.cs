namespace ValdeRio.Licensing;

/// <summary>Supplies the hardware ID a licence is bound to.</summary>
public interface IHardwareIdProvider
{
    /// <summary>
    /// Should return the same value every run, because licences are bound to it.
    /// </summary>
    string GetHardwareId();
}
