/*
 * Maps Customer onto the Customers table through DapperExtensions.
 */
using DapperExtensions.Mapper;
using LicenseBase.Db.Model;

namespace LicenseBase.Db.Mapping
{
    public class CustomerMapper : ClassMapper<Customer>
    {
        public CustomerMapper()
        {
            Table("Customers");
            // The Assigned key inserts the Id set by Customer's constructor unchanged, and AutoMap
            // then maps only the columns not configured yet.
            Map(x => x.Id).Column("Id").Key(KeyType.Assigned);
            AutoMap();
        }
    }
}
