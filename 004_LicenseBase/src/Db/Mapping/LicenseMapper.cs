using DapperExtensions.Mapper;
using LicenseBase.Db.Model;

namespace LicenseBase.Db.Mapping
{
    // Mapped as the site's default mapper maps them (Licenses, Payments, UserLicenses); the site's self
    // test (SelfTester) needs a mapper of their own for every model it checks.
    public class LicenseMapper : PluralizedAutoClassMapper<License> { }

    public class PaymentMapper : PluralizedAutoClassMapper<Payment> { }

    public class UserLicenseMapper : PluralizedAutoClassMapper<UserLicense> { }
}
