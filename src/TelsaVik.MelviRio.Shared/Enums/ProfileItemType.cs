namespace TelsaVik.MelviRio.Shared.Enums
{
    /// <summary>
    /// Kinds of configuration profile item; the names are the item types the API sends.
    /// </summary>
    public enum ProfileItemType
    {
        CustomInstaller,
        ChocoScript,
        PowershellScript,
        NativeContentScript,
        RmmScript,
    }
}
