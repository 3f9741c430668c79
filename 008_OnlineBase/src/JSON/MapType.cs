/*
 * Names four map views, MindMap to WBS, numbered 0 to 3 in order.
 */
using System.Web;
using Newtonsoft.Json;

namespace OnlineBase.JSON
{
    public enum MapType
    {
        MindMap,
        Gantt,
        TimeLine,
        WBS
    }
}
