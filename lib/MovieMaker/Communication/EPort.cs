namespace MovieMaker
{
    /// <summary>
    /// The engine's ports; each window drives the engine on its own port.
    /// </summary>
    public enum EPort
    {
        PlayWindow,
        Template,
        PlayManager,
        Port5,
        Player,
        Final,
        Material,
        KeyDataBase
    }
}
