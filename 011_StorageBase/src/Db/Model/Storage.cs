/*
 * A storage back end with a name, a data center, the values Con1 and Con2, and a WorkStorage flag.
 * StorageCache uses that flag to separate GetStorage results from GetWorkStorage results.
 */
using OnlineBase;
using OnlineBase.Model;
using System;
using System.ComponentModel.DataAnnotations;

namespace StorageBase.Db.Model
{
    public class Storage : SelfTestDBModel
    {
        [Key]
        public Guid Id { get; set; }

        public String Name { get; set; }

        public EDatacenter DataCenter { get; set; }

        public String Con1 { get; set; }

        public String Con2 { get; set; }
                
        public Boolean WorkStorage { get; set; }

        public Storage()
        {
            // Each new Storage gets its own Guid, which the [Key] attribute marks as the key.
            Id = Guid.NewGuid();
        }
    }
}
