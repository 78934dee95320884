using System;

namespace TelsaVik.MelviRio.EzdService.AutomateApi.Models
{
    /// <summary>
    /// Computer record from the API, holding only an id and a name.
    /// </summary>
    public class RestComputer
    {
        public Int32 Id { get; set; }
        public String ComputerName { get; set; }
    }
}
