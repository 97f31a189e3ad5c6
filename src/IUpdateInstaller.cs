namespace CyleNo.Tray;

/// <summary>
/// What the tray may ask of the platform about a staged update. The platform's behaviour
/// is passed in, never hardcoded.
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>Whether this staged update can be installed here.</summary>
    bool CanInstall(StagedUpdate update);

    /// <summary>Hands the staged update over to the platform's installer.</summary>
    void Launch(StagedUpdate update);
}
