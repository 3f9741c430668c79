/*
 * Binds a password reset form: both fields are required, the new password must be 8 to 100
 * characters, and the confirmation must match it exactly.
 */
using System;
using System.ComponentModel.DataAnnotations;

using OnlineBase.Resources.Language;
using SharedWorkspace.Resources.Language;

namespace SharedWorkspace.Models
{
    public class ResetPasswordModel
    {
        [Required(ErrorMessageResourceName = "Password_required", ErrorMessageResourceType = typeof(ErrorMessages))]
        [StringLength(100, ErrorMessageResourceName="Password_too_short", ErrorMessageResourceType = typeof(TS), MinimumLength = 8)]
        [DataType(DataType.Password)]
        [Display(Name = "_New_password", ResourceType = typeof(Resources.Language.Resources))]
        public string NewPassword { get; set; }

        [Required(ErrorMessageResourceName = "Password_required", ErrorMessageResourceType = typeof(ErrorMessages))]
        [DataType(DataType.Password)]
        [Display(Name = "Confirm new password")]
        [Compare("NewPassword", ErrorMessageResourceName = "The_new_password_and_confirmation_password_do_not_match", ErrorMessageResourceType = typeof(ErrorMessages))]
        public string ConfirmPassword { get; set; }

        /// <summary>
        /// Non-nullable, so a request without it binds Guid.Empty rather than null.
        /// </summary>
        public Guid Id { get; set; }

    }
}
