/*
 * Serializable group with its id, name and member user ids.
 */
using System;
using System.Collections.Generic;
using OnlineBase.JSON;

namespace StorageBase.JSON {
    public class JSONGroup:IJSONBase {

        /// <summary>
        /// Starts with an empty list, so converters can append ids at once.
        /// </summary>
        public JSONGroup() {
            UserIds = new List<Guid>();
        }
     
        public Guid Id { get; set; }
        public string Name { get; set; }

        public IList<Guid> UserIds { get; set; }
    }
}
