namespace CysaRia
{
    /// <summary>
    /// Whether the Windows account running the agent is an administrator.
    /// </summary>
    public enum UserType
    {
        Standard,
        Administrator,
    }
}
