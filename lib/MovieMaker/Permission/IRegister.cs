namespace MovieMaker.Permission
{
    /// <summary>
    /// The program's registration; the module takes it from the services and calls nothing on it.
    /// </summary>
    public interface IRegister
    {
    }
}
