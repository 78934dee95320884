/*
 * Holds only an integer Id and a string Name, with no logic.
 */
using System;

namespace TelsaVik.MelviRio.EzdService.AutomateApi.Models
{
    public class RestLocation
    {
        public Int32 Id { get; set; }
        public String Name { get; set; }
    }
}
