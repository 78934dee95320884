using System;

namespace TelsaVik.MelviRio.Shared.Models
{
    /// <summary>
    /// A setting the agent applied, reported by name and value.
    /// </summary>
    public class ConfigProfileSetting
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
