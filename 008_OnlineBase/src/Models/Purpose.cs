/*
 * Purposes take the values 0 to 4; BelbeRel is a second name for belberel (4).
 */
namespace OnlineBase.Models
{
    public enum Purpose
    {
        Private = 0,
        business = 1,
        educational = 2,
        government = 3,
        belberel = 4,
        BelbeRel = belberel,
    }
}
