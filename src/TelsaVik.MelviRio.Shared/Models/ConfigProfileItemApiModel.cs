using System;

namespace TelsaVik.MelviRio.Shared.Models
{
    /// <summary>
    /// One step of a configuration profile; Script's meaning depends on ItemType.
    /// </summary>
    public class ConfigProfileItemApiModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ItemType { get; set; }
        public string Script { get; set; }

        /// <summary>
        /// Minutes.
        /// </summary>
        public int Timeout { get; set; }
        public bool RebootAfterSuccess { get; set; }
    }
}
