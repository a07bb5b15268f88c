namespace CBMain.Models
{
    /// <summary>
    /// Plain data holder; string members start as null and nothing here checks them.
    /// </summary>
    public class AuthTenant
    {
        public int Id { get; set; }
        public int UserType { get; set; }
        public string DbName { get; set; }
        public string TenantId { get; set; }
        public string AccessCode { get; set; }
    }
}
