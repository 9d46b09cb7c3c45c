namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    /// <summary>
    /// The platform tenant of the signed-in user; its Id scopes the other calls.
    /// </summary>
    public class Tenant
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
