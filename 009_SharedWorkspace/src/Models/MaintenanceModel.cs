namespace SharedWorkspace.Models
{
    public class MaintenanceModel
    {
        public string Message { get; set; }
    }
}
