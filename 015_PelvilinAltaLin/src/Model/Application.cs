/*
 * Types describing a client application: id and secret, active flag, allowed origin, kind of
 * client, and how long its refresh tokens live.
 */
using System;

namespace Pelvilin.AltaLin.Model
{
    public enum ApplicationType
    {
        Javascript = 1,
        Phone = 2,
        Tablet = 3,
        Desktop = 4
    }

    public class Application
    {
        public string Id { get; set; }
        public string Secret { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public string AllowedOrigin { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public int RefreshTokenLifeTimeMinutes { get; set; }

        /// <summary>
        /// The minute count converted to a span, e.g. 1440 gives one day.
        /// </summary>
        public TimeSpan PersistantLifeTime { get { return TimeSpan.FromMinutes(RefreshTokenLifeTimeMinutes); } }
    }
}
