/*
 * Maps Presence to the Presences table and leaves all columns and the key to AutoMap conventions.
 */
using DapperExtensions.Mapper;
using WorkServer.Db.Model;

namespace WorkServer.Db.Mapping
{
    public class PresenceMapper : ClassMapper<Presence>
    {
        public PresenceMapper()
        {
            Table("Presences");
            AutoMap();     
        }
    }

}
