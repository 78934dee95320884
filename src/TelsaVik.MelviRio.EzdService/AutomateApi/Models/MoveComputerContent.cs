/*
 * Mutable data holder that lists entities by integer type and IDs, plus one integer target type
 * and ID.
 */
using System;
using System.Collections.Generic;

namespace TelsaVik.MelviRio.EzdService.AutomateApi.Models
{
    public class MoveComputerContent
    {
        public Int32 EntityType { get; set; }
        /// <summary>
        /// Starts null, since no constructor creates the list.
        /// </summary>
        public List<Int32> EntityIds { get; set; }
        public Int32 TargetType { get; set; }
        public Int32 TargetId { get; set; }
    }
}
