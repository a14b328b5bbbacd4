namespace FilesLock.Core;

/// <summary>Where a vault's unlocked copy belongs, as its options say ("open-on=drive|computer").</summary>
public enum OpenPlace
{
    /// <summary>On the drive the vault is on, handed to its opener. The default.</summary>
    OnDrive,
    /// <summary>On this computer, away from the drive.</summary>
    OnComputer,
}

/// <summary>What the mark on a vault's options says about them.</summary>
public enum OptionsTrust
{
    /// <summary>The options carry no mark.</summary>
    Unsigned,
    /// <summary>The mark matches the options under the vault's key.</summary>
    Signed,
    /// <summary>A mark is there but does not match: the options were changed without the password.</summary>
    Tampered,
}
