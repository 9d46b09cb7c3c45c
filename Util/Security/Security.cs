namespace Util.Security
{
    /// <summary>
    /// Registered in the container; no part of the service calls a member of it yet.
    /// </summary>
    public class Security
    {
    }
}
