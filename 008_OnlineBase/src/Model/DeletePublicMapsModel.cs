/*
 * Pairs a user Guid with a list of integer map ids.
 */
using System;
using System.Collections.Generic;

namespace OnlineBase.Model
{
    public class DeletePublicMapsModel
    {
        public Guid User_Id { get; set; }
        public List<int> Map_Ids { get; set; }
    }
}
