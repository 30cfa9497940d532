namespace CysaRia
{
    /// <summary>
    /// Whether the Windows account running the agent is an administrator. Administrator is the
    /// same value as Admin under the name Form1_Load reads.
    /// </summary>
    public enum UserType
    {
        Standard,
        Admin,
        Administrator = Admin,
    }
}
