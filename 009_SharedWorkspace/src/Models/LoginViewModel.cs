/*
 * Carries the login form's fields to model binding, which checks them against the data annotations
 * before the values are used; error texts come from resource classes, so they follow the current
 * culture.
 */
using System.ComponentModel.DataAnnotations;

using OnlineBase.Resources.Language;
using SharedWorkspace.Resources.Language;
using SharedWorkspace.Attributes;

namespace SharedWorkspace.Models
{
    public class LoginViewModel
    {
        [Required(ErrorMessageResourceName = "Email_required", ErrorMessageResourceType = typeof(ErrorMessages))]
        [Display(Name = "Email")]
        [LoginUserName(ErrorMessageResourceName = "Invalid_email", ErrorMessageResourceType = typeof(ErrorMessages), ErrorMessage = null)]
        public string UserName { get; set; }

        [Required(ErrorMessageResourceName = "Password_required", ErrorMessageResourceType = typeof(ErrorMessages))]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Remember_me", ResourceType = typeof(Resources.Language.Resources))]
        public bool RememberMe { get; set; }

        /// <summary>
        /// Has no validation attribute, so a missing value binds as null and is not reported as an
        /// error.
        /// </summary>
        public string AppId { set; get; }
    }
}
