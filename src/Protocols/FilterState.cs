namespace EVRARO.Network.Protocols
{
    public enum FilterState : byte
    {
        None,
        Partial,
        Completed,
    }
}
