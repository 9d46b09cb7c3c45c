namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    /// <summary>
    /// A directory group as the platform receives it; ObjectGUID is the string of its objectGUID.
    /// </summary>
    public class ADGroup
    {
        public string ObjectGUID { get; set; }
        public string Name { get; set; }
        public string DistinguishedName { get; set; }
    }
}
