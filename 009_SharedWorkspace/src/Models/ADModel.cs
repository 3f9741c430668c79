using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.DirectoryServices.AccountManagement;
using LicenseBase.JSON;
using LicenseBase.Security;

namespace SharedWorkspace.Models
{
    public class ADModel : ADConfig, IValidatableObject
    {
        public List<JSONUserExtended> DeletedUsers { get; set; }

        public ADModel()
        {
            DeletedUsers = new AdSync().GetDeletedUsers();
        }

        public ADModel(ADConfig config) : base(config)
        {
            DeletedUsers = new AdSync().GetDeletedUsers();
        }

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            //Check if AD works
            string validationMessage = "";
            string memberName = "Domain";

            try
            {
                using (var pc = new PrincipalContext(ContextType.Domain, Domain, DomainUser, DomainPassword))
                {
                    using (var gp = GroupPrincipal.FindByIdentity(pc, ADGroup))
                    {
                        if (gp == null)
                        {
                            memberName = "ADGroup";
                            validationMessage = string.Format(Resources.Language.Resources.AD_NoSharedWorkspaceGroup, ADGroup);
                        }
                    }

                    using (var gp = GroupPrincipal.FindByIdentity(pc, ADAdminGroup))
                    {
                        if (gp == null)
                        {
                            memberName = "ADAdminGroup";
                            validationMessage = string.Format(Resources.Language.Resources.AD_NoSharedWorkspaceGroup, ADAdminGroup);
                        }
                    }
                }  
            }
            catch (System.Exception e)
            {
                validationMessage = e.Message;
            }

            if (validationMessage != "") yield return new ValidationResult(validationMessage, new[] { memberName });
        }
    }
}
