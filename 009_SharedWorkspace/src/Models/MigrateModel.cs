namespace SharedWorkspace.Models
{
    public class MigrateModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public MigrateModel() { }
    }
}
