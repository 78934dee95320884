/*
 * Data carrier for one profile item's outcome and timing.
 */
using System;
using System.Collections.Generic;
using TelsaVik.MelviRio.Shared.Enums;

namespace TelsaVik.MelviRio.Shared.Models
{
    /// <summary>
    /// Outcome of one configuration profile item.
    /// </summary>
    public class ProfileItemStatus
    {
        /// <summary>
        /// Holds the item's Guid as a string; AutomateService matches it with ToString().
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public ExecutionStatus ExecutionStatus { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public List<string> Errors { get; set; }
    }
}
