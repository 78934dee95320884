/*
 * Plain mutable pair of an integer Id and a string Name, without behaviour.
 */
using System;

namespace TelsaVik.MelviRio.EzdService.AutomateApi.Models
{
    public class RestClient
    {
        public Int32 Id { get; set; }
        public String Name { get; set; }
    }
}
