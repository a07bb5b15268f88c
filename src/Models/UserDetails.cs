namespace CBMain.Models
{
    public class UserDetails
    {
        /// <summary>
        /// Id is a string here, unlike the int ids on Token and AuthTenant.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public int Type { get; set; }
    }
}
