/*
 * Binds the single required user name posted when confirming an external login.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
 
namespace SharedWorkspace.Models
{
    public class ExternalLoginConfirmationViewModel
    {
        [Required]
        [Display(Name = "User name")]
        public string UserName { get; set; }
    }
}
