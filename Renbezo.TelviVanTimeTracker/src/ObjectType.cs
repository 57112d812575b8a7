namespace Renbezo.TelviVanTimeTracker
{
    /// <summary>
    /// The kind of Telvivan object whose id GetObjectId looks up by name.
    /// </summary>
    public enum ObjectType
    {
        Project,
        Service,
        Customer
    }
}
