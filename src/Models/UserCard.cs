namespace MW_340.Models
{
    /// <summary>
    /// One card of the user list: its decimal ID and an optional name.
    /// </summary>
    public class UserCard
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
