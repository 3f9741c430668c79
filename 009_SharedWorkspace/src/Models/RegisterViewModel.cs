/*
 * Holds a registration form's fields for model binding; the annotations reject a missing or
 * malformed email, a password or name outside its length range, and a confirmation that differs
 * from the password.
 */
using System.ComponentModel.DataAnnotations;
using OnlineBase.Resources.Language;
using SharedWorkspace.Resources.Language;

namespace SharedWorkspace.Models
{
    public class RegisterViewModel
    {
        [Required(ErrorMessageResourceName = "Email_required", ErrorMessageResourceType = typeof(ErrorMessages))]
        [Display(Name = "Email")]
        [EmailAddress(ErrorMessageResourceName = "Invalid_email", ErrorMessageResourceType = typeof(ErrorMessages), ErrorMessage = null)]
        public string Email { get; set; }

        [Required(ErrorMessageResourceName = "Password_required", ErrorMessageResourceType = typeof(ErrorMessages))]
        [StringLength(100, ErrorMessageResourceName="Password_too_short", ErrorMessageResourceType = typeof(TS), MinimumLength = 8)]
        [DataType(DataType.Password)]
        [Display(Name = "Password", ResourceType = typeof(Resources.Language.Resources))]
        public string Password { get; set; }

        [Required(ErrorMessageResourceName = "Name_required", ErrorMessageResourceType = typeof(ErrorMessages))]
        [StringLength(100, ErrorMessageResourceName="Name_too_short", ErrorMessageResourceType = typeof(TS), MinimumLength = 2)]
        [Display(Name = "_Name", ResourceType = typeof(Resources.Language.Resources))]
        public string Name { get; set; }


        [DataType(DataType.Password)]
        [Display(Name = "Confirm_password", ResourceType = typeof(Resources.Language.Resources))]
        [Compare("Password", ErrorMessageResourceName = "The_password_and_confirmation_password_do_not_match", ErrorMessageResourceType = typeof(ErrorMessages))]
        public string ConfirmPassword { get; set; }

        public bool AcceptEULA { get; set; }

        public string Serial { get; set; }

        public string Appid { get; set; }
    }
}
